/*
 * Stores and queries marketplace listings and category maps through repositories, and decides
 * which marketplace category a shop product belongs to. Each listing query selects one kind of
 * pending work by account, status and operation id: rows due for upload, rows whose product
 * changed since submission, rows due for a status check, and Id-keyed pages of live offers. Rows
 * with an operation id set are excluded from the upload, change and paging queries but included in
 * the status-check query. Category resolution loads the account's maps once, then walks the shop
 * category parent chain through ICategoryService.
 */
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Data;
using Nop.Services.Catalog;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Represents the service of Allegro listings and category maps
/// </summary>
public class AllegroListingService
{
    #region Fields

    protected readonly ICategoryService _categoryService;
    protected readonly IRepository<AllegroCategoryMap> _categoryMapRepository;
    protected readonly IRepository<AllegroListing> _listingRepository;
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductCategory> _productCategoryRepository;

    #endregion

    #region Ctor

    public AllegroListingService(ICategoryService categoryService,
        IRepository<AllegroCategoryMap> categoryMapRepository,
        IRepository<AllegroListing> listingRepository,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryService = categoryService;
        _categoryMapRepository = categoryMapRepository;
        _listingRepository = listingRepository;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Trims, lowercases and de-duplicates the non-blank values for case-insensitive matching; null
    /// input gives an empty array.
    /// </summary>
    protected static string[] ToLowerKeys(IEnumerable<string> values)
    {
        return values?
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim().ToLowerInvariant())
            .Distinct()
            .ToArray() ?? [];
    }

    /// <summary>
    /// Gets the map of the nearest ancestor of the category
    /// </summary>
    protected virtual async Task<AllegroCategoryMap> GetNearestAncestorMapAsync(IDictionary<int, AllegroCategoryMap> maps, int categoryId)
    {
        // The walk starts at the parent, so the category's own map is never returned, and visited
        // stops the walk if the parent chain loops. Example: category 5 with parent 3, whose
        // parent 1 is mapped, returns the map of 1 after loading categories 5 and 3.
        var visited = new HashSet<int> { categoryId };
        var category = await _categoryService.GetCategoryByIdAsync(categoryId);

        while (category is not null && category.ParentCategoryId > 0 && visited.Add(category.ParentCategoryId))
        {
            if (maps.TryGetValue(category.ParentCategoryId, out var map))
                return map;

            category = await _categoryService.GetCategoryByIdAsync(category.ParentCategoryId);
        }

        return null;
    }

    #endregion

    #region Listings

    public virtual async Task<IList<AllegroListing>> GetListingsByIdsAsync(IEnumerable<int> listingIds)
    {
        // Non-positive and repeated ids are dropped; when none are left, no query runs.
        var ids = listingIds?.Where(id => id > 0).Distinct().ToArray() ?? [];
        if (ids.Length == 0)
            return new List<AllegroListing>();

        return await _listingRepository.Table.Where(listing => ids.Contains(listing.Id)).OrderBy(listing => listing.Id).ToListAsync();
    }

    public virtual async Task<IList<AllegroListing>> GetListingsByProductAsync(int productId, int accountId = 0)
    {
        var query = _listingRepository.Table.Where(listing => listing.ProductId == productId);
        // An accountId of 0 means listings of every account.
        if (accountId > 0)
            query = query.Where(listing => listing.AccountId == accountId);

        return await query.OrderBy(listing => listing.AccountId).ThenBy(listing => listing.CombinationId).ThenBy(listing => listing.Id).ToListAsync();
    }

    public virtual async Task<AllegroListing> GetListingAsync(int accountId, int productId, int combinationId)
    {
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.ProductId == productId && listing.CombinationId == combinationId)
            .OrderBy(listing => listing.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task<AllegroListing> GetListingBySkuAsync(int accountId, string sku)
    {
        if (string.IsNullOrWhiteSpace(sku))
            return null;

        // SKU matching is case-insensitive: the key is lowercased here and the column in the
        // query, so "AB-1" finds "ab-1".
        var key = sku.Trim().ToLowerInvariant();
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.Sku.ToLower() == key)
            .OrderBy(listing => listing.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task<AllegroListing> GetListingByOfferIdAsync(int accountId, string offerId)
    {
        if (string.IsNullOrWhiteSpace(offerId))
            return null;

        // Offer ids are trimmed but compared exactly, unlike SKUs.
        var key = offerId.Trim();
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.OfferId == key)
            .OrderBy(listing => listing.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task<IList<AllegroListing>> GetListingsByOfferIdsAsync(int accountId, IEnumerable<string> offerIds)
    {
        var ids = offerIds?.Where(id => !string.IsNullOrWhiteSpace(id)).Select(id => id.Trim()).Distinct().ToArray() ?? [];
        var result = new List<AllegroListing>();

        // Ids are queried in chunks of 500 to keep each IN list bounded: 1200 ids run three
        // queries of 500, 500 and 200. Results are ordered by Id within each chunk, not across
        // chunks.
        foreach (var chunk in ids.Chunk(500))
        {
            result.AddRange(await _listingRepository.Table
                .Where(listing => listing.AccountId == accountId && chunk.Contains(listing.OfferId))
                .OrderBy(listing => listing.Id)
                .ToListAsync());
        }

        return result;
    }

    public virtual async Task<IList<AllegroListing>> GetListingsBySkusAsync(int accountId, IEnumerable<string> skus)
    {
        var keys = ToLowerKeys(skus);
        var result = new List<AllegroListing>();

        // Same chunking as for offer ids, applied to the lowercased keys against the lowercased
        // column.
        foreach (var chunk in keys.Chunk(500))
        {
            result.AddRange(await _listingRepository.Table
                .Where(listing => listing.AccountId == accountId && chunk.Contains(listing.Sku.ToLower()))
                .OrderBy(listing => listing.Id)
                .ToListAsync());
        }

        return result;
    }

    /// <summary>
    /// Gets listings waiting for upload: pending ones and failed ones whose next attempt is due
    /// </summary>
    public virtual async Task<IList<AllegroListing>> GetListingsToUploadAsync(int accountId, DateTime utcNow, int limit)
    {
        // A row qualifies when no operation id is set and it is either Pending, or Error with no
        // next attempt time or one already reached. Because && binds tighter than ||, the due-time
        // check applies to Error rows only. A negative limit returns no rows.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId &&
                (listing.OperationId == null || listing.OperationId == string.Empty) &&
                (listing.StatusId == (int)AllegroListingStatus.Pending ||
                 listing.StatusId == (int)AllegroListingStatus.Error &&
                 (listing.NextAttemptOnUtc == null || listing.NextAttemptOnUtc <= utcNow)))
            .OrderBy(listing => listing.NextAttemptOnUtc).ThenBy(listing => listing.Id)
            .Take(Math.Max(limit, 0))
            .ToListAsync();
    }

    /// <summary>
    /// Gets listings with an offer whose product changed after the offer was last submitted
    /// </summary>
    public virtual async Task<IList<AllegroListing>> GetChangedListingsAsync(int accountId, int limit)
    {
        // The inner join drops listings whose product row no longer exists. A listing without
        // SubmittedOnUtc counts as changed; otherwise only a product UpdatedOnUtc strictly after
        // the submission qualifies.
        var query =
            from listing in _listingRepository.Table
            join product in _productRepository.Table on listing.ProductId equals product.Id
            where listing.AccountId == accountId &&
                listing.OfferId != null && listing.OfferId != string.Empty &&
                (listing.OperationId == null || listing.OperationId == string.Empty) &&
                (listing.StatusId == (int)AllegroListingStatus.Submitted ||
                 listing.StatusId == (int)AllegroListingStatus.Active ||
                 listing.StatusId == (int)AllegroListingStatus.Inactive) &&
                (listing.SubmittedOnUtc == null || product.UpdatedOnUtc > listing.SubmittedOnUtc)
            orderby listing.Id
            select listing;

        return await query.Take(Math.Max(limit, 0)).ToListAsync();
    }

    /// <summary>
    /// Gets listings with an offer whose Allegro status was not checked since the passed date
    /// </summary>
    public virtual async Task<IList<AllegroListing>> GetListingsToRefreshAsync(int accountId, DateTime olderThanUtc, int limit)
    {
        // Rows with an operation id set qualify whatever their status, so running operations get
        // checked; other rows need Submitted, Active or Inactive. Rows never checked, or last
        // checked before olderThanUtc, qualify and are ordered by last check time.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId &&
                listing.OfferId != null && listing.OfferId != string.Empty &&
                (listing.LastStatusCheckUtc == null || listing.LastStatusCheckUtc < olderThanUtc) &&
                (listing.OperationId != null && listing.OperationId != string.Empty ||
                 listing.StatusId == (int)AllegroListingStatus.Submitted ||
                 listing.StatusId == (int)AllegroListingStatus.Active ||
                 listing.StatusId == (int)AllegroListingStatus.Inactive))
            .OrderBy(listing => listing.LastStatusCheckUtc).ThenBy(listing => listing.Id)
            .Take(Math.Max(limit, 0))
            .ToListAsync();
    }

    /// <summary>
    /// Gets a page of listings with a live offer, in Id order, after the passed listing Id
    /// </summary>
    public virtual async Task<IList<AllegroListing>> GetOfferListingsAsync(int accountId, int afterId, int limit)
    {
        // Keyset paging: pass 0 for the first page, then the largest Id of the previous page. Rows
        // marked Removed and rows with an operation id set are skipped.
        return await _listingRepository.Table
            .Where(listing => listing.AccountId == accountId && listing.Id > afterId &&
                listing.OfferId != null && listing.OfferId != string.Empty &&
                (listing.OperationId == null || listing.OperationId == string.Empty) &&
                listing.StatusId != (int)AllegroListingStatus.Removed)
            .OrderBy(listing => listing.Id)
            .Take(Math.Max(limit, 0))
            .ToListAsync();
    }

    /// <summary>
    /// Gets the number of listings per account and status
    /// </summary>
    public virtual async Task<IList<(int AccountId, AllegroListingStatus Status, int Count)>> GetStatusCountsAsync()
    {
        // Grouping and counting run in the database; sorting and the cast to the status enum
        // happen in memory.
        var rows = await _listingRepository.Table
            .GroupBy(listing => new { listing.AccountId, listing.StatusId })
            .Select(group => new { group.Key.AccountId, group.Key.StatusId, Count = group.Count() })
            .ToListAsync();

        return rows
            .OrderBy(row => row.AccountId).ThenBy(row => row.StatusId)
            .Select(row => (row.AccountId, (AllegroListingStatus)row.StatusId, row.Count))
            .ToList();
    }

    /// <summary>
    /// Searches listings for the admin grid
    /// </summary>
    public virtual async Task<IPagedList<AllegroListing>> SearchListingsAsync(int accountId = 0, int statusId = 0, string searchText = null,
        int categoryId = 0, int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = _listingRepository.Table;

        if (accountId > 0)
            query = query.Where(listing => listing.AccountId == accountId);
        if (statusId > 0)
            query = query.Where(listing => listing.StatusId == statusId);
        if (!string.IsNullOrWhiteSpace(searchText))
        {
            // The text is lowercased once. The SKU is compared lowercased, while the offer id is
            // matched against that same lowercased text as stored.
            var text = searchText.Trim().ToLowerInvariant();
            query = query.Where(listing => listing.Sku.ToLower().Contains(text) || listing.OfferId.Contains(text));
        }
        if (categoryId > 0)
        {
            // Stays a subquery rather than a loaded list. Only products linked directly to this
            // category match, not products in its subcategories.
            var productIds = _productCategoryRepository.Table
                .Where(productCategory => productCategory.CategoryId == categoryId)
                .Select(productCategory => productCategory.ProductId);
            query = query.Where(listing => productIds.Contains(listing.ProductId));
        }

        query = query.OrderByDescending(listing => listing.UpdatedOnUtc).ThenByDescending(listing => listing.Id);

        // With the default pageSize of int.MaxValue, every match comes back on one page.
        return await AllegroPaging.ToPagedListAsync(query, pageIndex, pageSize);
    }

    public virtual async Task InsertListingAsync(AllegroListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);

        var now = DateTime.UtcNow;
        // Preset timestamps are kept; only default values are stamped with the current UTC time.
        if (listing.CreatedOnUtc == default)
            listing.CreatedOnUtc = now;
        if (listing.UpdatedOnUtc == default)
            listing.UpdatedOnUtc = now;

        await _listingRepository.InsertAsync(listing);
    }

    public virtual async Task UpdateListingAsync(AllegroListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);

        // Every update stamps UpdatedOnUtc, which is the first sort key of SearchListingsAsync.
        listing.UpdatedOnUtc = DateTime.UtcNow;
        await _listingRepository.UpdateAsync(listing);
    }

    public virtual async Task DeleteListingAsync(AllegroListing listing)
    {
        ArgumentNullException.ThrowIfNull(listing);

        await _listingRepository.DeleteAsync(listing);
    }

    #endregion

    #region Category maps

    /// <summary>
    /// Gets the category maps of the account, keyed by shop category Id
    /// </summary>
    public virtual async Task<IDictionary<int, AllegroCategoryMap>> GetCategoryMapsAsync(int accountId)
    {
        // Ordered by Id so that, together with TryAdd, the lowest-Id map wins when a category has
        // more than one.
        var maps = await _categoryMapRepository.Table
            .Where(map => map.AccountId == accountId)
            .OrderBy(map => map.Id)
            .ToListAsync();

        var result = new Dictionary<int, AllegroCategoryMap>();
        foreach (var map in maps)
            result.TryAdd(map.CategoryId, map);

        return result;
    }

    /// <summary>
    /// Saves the Allegro category of a shop category; an empty Allegro category Id deletes the map
    /// </summary>
    public virtual async Task SaveCategoryMapAsync(int accountId, int categoryId, string allegroCategoryId, string allegroCategoryName)
    {
        if (string.IsNullOrWhiteSpace(allegroCategoryId))
        {
            // A blank category id deletes every map of this account and category pair.
            await _categoryMapRepository.DeleteAsync(map => map.AccountId == accountId && map.CategoryId == categoryId);
            return;
        }

        // If duplicates exist, only the lowest-Id map is updated.
        var existing = await _categoryMapRepository.Table
            .Where(map => map.AccountId == accountId && map.CategoryId == categoryId)
            .OrderBy(map => map.Id)
            .FirstOrDefaultAsync();

        if (existing is null)
        {
            await _categoryMapRepository.InsertAsync(new AllegroCategoryMap
            {
                AccountId = accountId,
                CategoryId = categoryId,
                AllegroCategoryId = allegroCategoryId.Trim(),
                AllegroCategoryName = allegroCategoryName?.Trim()
            });
            return;
        }

        existing.AllegroCategoryId = allegroCategoryId.Trim();
        existing.AllegroCategoryName = allegroCategoryName?.Trim();
        await _categoryMapRepository.UpdateAsync(existing);
    }

    /// <summary>
    /// Gets the map of the nearest ancestor of the shop category, if any
    /// </summary>
    public virtual async Task<AllegroCategoryMap> GetInheritedCategoryAsync(AllegroAccount account, int categoryId)
    {
        // Only ancestors are searched; the category's own map is not considered here.
        if (account is null || categoryId <= 0)
            return null;

        // The account's maps are loaded once, and only the parent chain walk touches the category
        // service.
        return await GetNearestAncestorMapAsync(await GetCategoryMapsAsync(account.Id), categoryId);
    }

    /// <summary>
    /// Gets the Allegro category Id of a product: the listing's override, else the map of the product's categories
    /// (a category's own map first, else the one inherited from its ancestors)
    /// </summary>
    public virtual async Task<string> GetEffectiveCategoryAsync(AllegroAccount account, int productId, AllegroListing listing)
    {
        // A listing's override wins over every map and is returned trimmed.
        if (!string.IsNullOrWhiteSpace(listing?.CategoryOverride))
            return listing.CategoryOverride.Trim();

        if (account is null)
            return null;

        // The product's categories are taken in display order, which decides precedence among
        // them.
        var categoryIds = await _productCategoryRepository.Table
            .Where(productCategory => productCategory.ProductId == productId)
            .OrderBy(productCategory => productCategory.DisplayOrder).ThenBy(productCategory => productCategory.Id)
            .Select(productCategory => productCategory.CategoryId)
            .ToListAsync();
        if (!categoryIds.Any())
            return null;

        var maps = await GetCategoryMapsAsync(account.Id);

        // First pass: a direct map on any of the product's categories wins over any inherited map.
        // For categories [10, 20], where only 10's parent is mapped and 20 has its own map, 20's
        // map is returned.
        foreach (var categoryId in categoryIds)
        {
            if (maps.TryGetValue(categoryId, out var map) && !string.IsNullOrWhiteSpace(map.AllegroCategoryId))
                return map.AllegroCategoryId;
        }

        // Second pass, reached only when no category has a direct map: the nearest mapped ancestor
        // of each category, in display order.
        foreach (var categoryId in categoryIds)
        {
            var inherited = await GetNearestAncestorMapAsync(maps, categoryId);
            if (!string.IsNullOrWhiteSpace(inherited?.AllegroCategoryId))
                return inherited.AllegroCategoryId;
        }

        // Null means there is no override and no map on any of the product's categories or their
        // ancestors.
        return null;
    }

    #endregion
}
