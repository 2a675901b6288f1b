/*
 * Reads and writes the plug-in's records of orders imported from Allegro and their items through
 * two repositories. Insert and update stamp UTC times, and delete removes a record's items before
 * the record itself. The query methods supply the batches other parts work on: failed imports to
 * retry, records due for tracking upload, old records whose personal data is to be removed, and
 * the filtered, paged admin list. Checkout form ids are matched case-insensitively by lowercasing
 * both the input and the column.
 */
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Data;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Represents the service of imported Allegro orders
/// </summary>
public class AllegroOrderService
{
    #region Fields

    protected readonly IRepository<AllegroOrder> _orderRepository;
    /// <summary>
    /// Items belong to an order through AllegroOrderId; DeleteAsync uses that link to remove them
    /// with their order.
    /// </summary>
    protected readonly IRepository<AllegroOrderItem> _orderItemRepository;

    #endregion

    #region Ctor

    public AllegroOrderService(IRepository<AllegroOrder> orderRepository,
        IRepository<AllegroOrderItem> orderItemRepository)
    {
        _orderRepository = orderRepository;
        _orderItemRepository = orderItemRepository;
    }

    #endregion

    #region Orders

    public virtual async Task InsertAsync(AllegroOrder order)
    {
        ArgumentNullException.ThrowIfNull(order);

        var now = DateTime.UtcNow;
        // Preset timestamps are kept, so a caller can insert a record with its own times; only
        // default values get the current UTC time.
        if (order.CreatedOnUtc == default)
            order.CreatedOnUtc = now;
        if (order.UpdatedOnUtc == default)
            order.UpdatedOnUtc = now;

        await _orderRepository.InsertAsync(order);
    }

    public virtual async Task UpdateAsync(AllegroOrder order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // UpdatedOnUtc moves to now on every update, which also decides the order in which
        // GetFailedImportsAsync returns failed records.
        order.UpdatedOnUtc = DateTime.UtcNow;
        await _orderRepository.UpdateAsync(order);
    }

    /// <summary>
    /// Deletes the order record together with its items
    /// </summary>
    public virtual async Task DeleteAsync(AllegroOrder order)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Items are removed first, by predicate on AllegroOrderId, so none are left pointing to a
        // deleted record.
        await _orderItemRepository.DeleteAsync(item => item.AllegroOrderId == order.Id);
        await _orderRepository.DeleteAsync(order);
    }

    public virtual async Task<IList<AllegroOrder>> GetByIdsAsync(IEnumerable<int> ids)
    {
        // Non-positive and duplicate ids are dropped. A null input, or nothing left after
        // filtering, returns an empty list without a query.
        var idArray = ids?.Where(id => id > 0).Distinct().ToArray() ?? [];
        if (idArray.Length == 0)
            return new List<AllegroOrder>();

        return await _orderRepository.Table.Where(order => idArray.Contains(order.Id)).OrderBy(order => order.Id).ToListAsync();
    }

    /// <summary>
    /// Gets the record of the shop order imported from Allegro
    /// </summary>
    public virtual async Task<AllegroOrder> GetByOrderIdAsync(int orderId)
    {
        // Ids below one return null without a query. If several records share a shop order, the
        // lowest Id wins.
        if (orderId <= 0)
            return null;

        return await _orderRepository.Table.Where(order => order.OrderId == orderId).OrderBy(order => order.Id).FirstOrDefaultAsync();
    }

    public virtual async Task<AllegroOrder> GetByCheckoutFormIdAsync(string checkoutFormId)
    {
        if (string.IsNullOrWhiteSpace(checkoutFormId))
            return null;

        // Input and column are both lowercased, and the input is trimmed, so " AbC " finds a
        // record stored as "abc".
        var id = checkoutFormId.Trim().ToLowerInvariant();
        return await _orderRepository.Table.Where(order => order.CheckoutFormId.ToLower() == id).OrderBy(order => order.Id).FirstOrDefaultAsync();
    }

    /// <summary>
    /// Gets the records of the passed checkout forms, keyed by checkout form id (case-insensitive)
    /// </summary>
    public virtual async Task<IDictionary<string, AllegroOrder>> GetByCheckoutFormIdsAsync(IEnumerable<string> checkoutFormIds)
    {
        // The comparer ignores case, so callers may look up results in any casing.
        var result = new Dictionary<string, AllegroOrder>(StringComparer.InvariantCultureIgnoreCase);
        // Blank ids are dropped, and the rest are trimmed, lowercased and de-duplicated before any
        // query.
        var ids = checkoutFormIds?
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .Select(id => id.Trim().ToLowerInvariant())
            .Distinct()
            .ToArray() ?? [];

        // Ids are sent in groups of 500 to keep each Contains list bounded; for example, 1,200 ids
        // take three queries of 500, 500 and 200.
        foreach (var chunk in ids.Chunk(500))
        {
            var orders = await _orderRepository.Table
                .Where(order => chunk.Contains(order.CheckoutFormId.ToLower()))
                .OrderBy(order => order.Id)
                .ToListAsync();

            // Ids are unique after lowercasing, so each checkout form id belongs to one chunk.
            // TryAdd keeps the first record per id, which is the lowest Id because the chunk is
            // sorted.
            foreach (var order in orders)
                result.TryAdd(order.CheckoutFormId, order);
        }

        return result;
    }

    /// <summary>
    /// Gets records whose import failed, least recently tried first
    /// </summary>
    public virtual async Task<IList<AllegroOrder>> GetFailedImportsAsync(int accountId, int limit)
    {
        // Oldest UpdatedOnUtc first. When a retry saves a record through UpdateAsync, its time
        // moves forward, so one failing record cannot keep the front of the queue. A negative
        // limit becomes zero and returns nothing.
        return await _orderRepository.Table
            .Where(order => order.AccountId == accountId && order.ImportStatusId == (int)AllegroOrderImportStatus.Failed)
            .OrderBy(order => order.UpdatedOnUtc).ThenBy(order => order.Id)
            .Take(Math.Max(limit, 0))
            .ToListAsync();
    }

    /// <summary>
    /// Gets records whose tracking numbers are due to be sent
    /// </summary>
    public virtual async Task<IList<AllegroOrder>> GetOrdersForTrackingAsync(int accountId, DateTime utcNow, int limit)
    {
        // Pending records are due at once; Failed ones only when no next attempt is set or its
        // time has passed. Records without a shop order (OrderId 0) are never picked. The result
        // is sorted by Id.
        return await _orderRepository.Table
            .Where(order => order.AccountId == accountId && order.OrderId > 0 &&
                (order.TrackingStatusId == (int)AllegroTrackingStatus.Pending ||
                 order.TrackingStatusId == (int)AllegroTrackingStatus.Failed &&
                 (order.NextTrackingAttemptOnUtc == null || order.NextTrackingAttemptOnUtc <= utcNow)))
            .OrderBy(order => order.Id)
            .Take(Math.Max(limit, 0))
            .ToListAsync();
    }

    /// <summary>
    /// Gets imported records bought before the passed date whose personal data is not deleted yet
    /// </summary>
    public virtual async Task<IList<AllegroOrder>> GetOrdersForPiiCleanupAsync(DateTime olderThanUtc, int limit)
    {
        // Age comes from BoughtAtUtc, or from CreatedOnUtc when the purchase time is null. Records
        // already cleaned have PiiDeletedOnUtc set and drop out, so repeated runs move on to new
        // records.
        return await _orderRepository.Table
            .Where(order => order.ImportStatusId == (int)AllegroOrderImportStatus.Imported && order.OrderId > 0 &&
                order.PiiDeletedOnUtc == null &&
                (order.BoughtAtUtc != null && order.BoughtAtUtc < olderThanUtc || order.BoughtAtUtc == null && order.CreatedOnUtc < olderThanUtc))
            .OrderBy(order => order.Id)
            .Take(Math.Max(limit, 0))
            .ToListAsync();
    }

    /// <summary>
    /// Searches order records for the admin grid, newest first
    /// </summary>
    public virtual async Task<IPagedList<AllegroOrder>> SearchOrdersAsync(int accountId = 0, int importStatusId = 0, int trackingStatusId = 0,
        string checkoutFormId = null, int? orderId = null, DateTime? boughtFromUtc = null, DateTime? boughtToUtc = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Zero, null or blank arguments add no filter; each given one narrows the query further.
        var query = _orderRepository.Table;

        if (accountId > 0)
            query = query.Where(order => order.AccountId == accountId);
        if (importStatusId > 0)
            query = query.Where(order => order.ImportStatusId == importStatusId);
        if (trackingStatusId > 0)
            query = query.Where(order => order.TrackingStatusId == trackingStatusId);
        if (!string.IsNullOrWhiteSpace(checkoutFormId))
        {
            var id = checkoutFormId.Trim().ToLowerInvariant();
            // Substring match ignoring case, so "ab" finds "xAbY".
            query = query.Where(order => order.CheckoutFormId.ToLower().Contains(id));
        }
        // A null orderId makes this comparison false, so no filter is added.
        if (orderId > 0)
            query = query.Where(order => order.OrderId == orderId.Value);
        // Once either date bound is set, records with a null BoughtAtUtc no longer match.
        if (boughtFromUtc.HasValue)
            query = query.Where(order => order.BoughtAtUtc >= boughtFromUtc.Value);
        if (boughtToUtc.HasValue)
            query = query.Where(order => order.BoughtAtUtc <= boughtToUtc.Value);

        // Newest purchase first, with records lacking a purchase time placed by creation time; Id
        // breaks ties so the pages are stable.
        query = query.OrderByDescending(order => order.BoughtAtUtc ?? order.CreatedOnUtc).ThenByDescending(order => order.Id);

        return await AllegroPaging.ToPagedListAsync(query, pageIndex, pageSize);
    }

    #endregion

    #region Order items

    /// <summary>
    /// Sorted by Id; SendOrderTrackingAsync takes the first item per shop order item from this
    /// order.
    /// </summary>
    public virtual async Task<IList<AllegroOrderItem>> GetItemsAsync(int allegroOrderId)
    {
        return await _orderItemRepository.Table
            .Where(item => item.AllegroOrderId == allegroOrderId)
            .OrderBy(item => item.Id)
            .ToListAsync();
    }

    public virtual async Task InsertItemAsync(AllegroOrderItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Unlike InsertAsync for orders, no timestamps are set on items.
        await _orderItemRepository.InsertAsync(item);
    }

    public virtual async Task UpdateItemAsync(AllegroOrderItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        await _orderItemRepository.UpdateAsync(item);
    }

    #endregion
}
