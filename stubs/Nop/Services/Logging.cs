// Stands in for nopCommerce's Nop.Services.Logging.ILogger (log rows stored in the Log table).
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public partial interface ILogger
{
    Task InformationAsync(string message, Exception exception = null, Customer customer = null);

    Task WarningAsync(string message, Exception exception = null, Customer customer = null);

    Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
}

public partial class DefaultLogger : ILogger
{
    protected readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    protected virtual async Task InsertLogAsync(LogLevel logLevel, string message, Exception exception, Customer customer)
    {
        // Unlike nopCommerce's logger, this stub records no IP address, page URL or referrer URL.
        // It also stores every message, without skipping those that match the ignore word list.
        await _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CustomerId = customer?.Id,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual Task InformationAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Information, message, exception, customer);
    }

    public virtual Task WarningAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Warning, message, exception, customer);
    }

    public virtual Task ErrorAsync(string message, Exception exception = null, Customer customer = null)
    {
        return InsertLogAsync(LogLevel.Error, message, exception, customer);
    }
}
