// Stands in for nopCommerce's Nop.Core.Domain.Logging entities.
namespace Nop.Core.Domain.Logging;

public enum LogLevel
{
    Debug = 10,
    Information = 20,
    Warning = 30,
    Error = 40,
    Fatal = 50
}

public partial class Log : BaseEntity
{
    /// <summary>
    /// Unlike nopCommerce's Log, this stub has no IpAddress, PageUrl or ReferrerUrl properties.
    /// </summary>
    public int LogLevelId { get; set; }

    public string ShortMessage { get; set; }

    public string FullMessage { get; set; }

    public int? CustomerId { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public LogLevel LogLevel
    {
        get => (LogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
