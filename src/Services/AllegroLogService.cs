/*
 * Writes integration log rows filtered by the log-mode setting, deletes rows by age and searches
 * them for the admin grids. LogAsync reads AllegroMarketplaceSettings on each call, drops entries
 * whose level the mode excludes, and truncates message and details before inserting.
 * SearchLogAsync builds a filtered query ordered newest first and hands it to AllegroPaging, which
 * counts the matching rows and then fetches one page.
 */
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Represents the integration log service
/// </summary>
public class AllegroLogService
{
    #region Constants

    /// <summary>
    /// Maximum length of a logged message
    /// </summary>
    public const int MaxMessageLength = 4000;

    #endregion

    #region Fields

    protected readonly IRepository<AllegroLog> _logRepository;
    protected readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public AllegroLogService(IRepository<AllegroLog> logRepository,
        ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Relies on AllegroLogLevel values being ordered, since levels are compared with &gt;=. With
    /// ErrorsOnly, a Warning fails the Error comparison and is dropped. Any mode other than the two
    /// listed lets every level through.
    /// </summary>
    protected static bool IsLogged(IntegrationLogMode logMode, AllegroLogLevel logLevel)
    {
        return logMode switch
        {
            IntegrationLogMode.WarningsAndErrors => logLevel >= AllegroLogLevel.Warning,
            IntegrationLogMode.ErrorsOnly => logLevel >= AllegroLogLevel.Error,
            _ => true
        };
    }

    #endregion

    #region Methods

    /// <summary>
    /// Shortens the text to the passed maximum length
    /// </summary>
    /// <param name="text">Text</param>
    /// <param name="maxLength">Maximum length</param>
    /// <returns>The text, at most maxLength characters long</returns>
    public static string Truncate(string text, int maxLength)
    {
        // Null or empty text is returned as is, and a negative maxLength also leaves the text
        // untouched instead of throwing. Example: "abcdef" with maxLength 4 gives "abcd".
        if (string.IsNullOrEmpty(text) || maxLength < 0 || text.Length <= maxLength)
            return text;

        return text[..maxLength];
    }

    /// <summary>
    /// Writes a log entry when the log mode setting lets its level through
    /// </summary>
    public virtual async Task LogAsync(AllegroAccount account, AllegroLogType logType, AllegroLogLevel logLevel,
        string message, string details = null, int orderId = 0, int productId = 0, string sku = null)
    {
        // The mode check comes before the row is built, so a filtered-out entry costs only the
        // settings load.
        var settings = await _settingService.LoadSettingAsync<AllegroMarketplaceSettings>();
        if (!IsLogged(settings.LogMode, logLevel))
            return;

        // A null account is allowed and is stored as account id 0 and store id 0. Message is cut
        // to MaxMessageLength and details to AllegroDefaults.MaxLoggedBodyLength.
        await _logRepository.InsertAsync(new AllegroLog
        {
            AccountId = account?.Id ?? 0,
            StoreId = account?.StoreId ?? 0,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            ProductId = productId,
            Sku = sku,
            Message = Truncate(message, MaxMessageLength),
            Details = Truncate(details, AllegroDefaults.MaxLoggedBodyLength),
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Deletes log entries created before the passed date
    /// </summary>
    /// <param name="utc">Date (UTC)</param>
    public virtual async Task DeleteOlderThanAsync(DateTime utc)
    {
        // Only strictly older rows are deleted, so an entry created exactly at utc is kept.
        await _logRepository.DeleteAsync(log => log.CreatedOnUtc < utc);
    }

    /// <summary>
    /// Searches log entries, newest first
    /// </summary>
    public virtual async Task<IPagedList<AllegroLog>> SearchLogAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int accountId = 0, int logTypeId = 0, int logLevelId = 0, int? orderId = null, int? productId = null, string searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Each filter is applied only when its argument is set, and zero or null means no filter.
        // A null orderId or productId compares as false against 0, so it is skipped just like 0.
        var query = _logRepository.Table;

        if (createdFromUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
        if (createdToUtc.HasValue)
            query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
        if (accountId > 0)
            query = query.Where(log => log.AccountId == accountId);
        if (logTypeId > 0)
            query = query.Where(log => log.LogTypeId == logTypeId);
        if (logLevelId > 0)
            query = query.Where(log => log.LogLevelId == logLevelId);
        if (orderId > 0)
            query = query.Where(log => log.OrderId == orderId.Value);
        if (productId > 0)
            query = query.Where(log => log.ProductId == productId.Value);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            var text = searchText.Trim();
            // The trimmed text is matched against either Message or Sku.
            query = query.Where(log => log.Message.Contains(text) || log.Sku.Contains(text));
        }

        // Id breaks ties between entries with the same timestamp, so page boundaries stay stable.
        query = query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id);

        return await AllegroPaging.ToPagedListAsync(query, pageIndex, pageSize);
    }

    #endregion
}

/// <summary>
/// Pages a query for the admin grids
/// </summary>
internal static class AllegroPaging
{
    public static async Task<IPagedList<T>> ToPagedListAsync<T>(IQueryable<T> query, int pageIndex, int pageSize)
    {
        // A negative pageIndex becomes 0, and a pageSize below 1 becomes 1.
        pageIndex = Math.Max(pageIndex, 0);
        pageSize = Math.Max(pageSize, 1);

        // The total is counted on the unpaged query before Skip/Take, so it reflects all matching
        // rows and costs a separate query.
        var totalCount = await query.CountAsync();
        // The offset is computed as a long and clamped so it cannot overflow. For example,
        // pageIndex 2 with the default pageSize int.MaxValue gives 4294967294, which is clamped to
        // int.MaxValue.
        var skip = (int)Math.Min((long)pageIndex * pageSize, int.MaxValue);
        var items = await query.Skip(skip).Take(pageSize).ToListAsync();

        return new PagedList<T>(items, pageIndex, pageSize, totalCount);
    }
}
