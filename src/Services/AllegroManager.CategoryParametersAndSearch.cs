/*
 * Loads a category's parameter definitions with caching and searches categories by name, both
 * through the marketplace HTTP client. Failures of either call are logged as errors with the
 * response details. Parameters come back as null on failure, while search returns an empty list,
 * so callers must handle both shapes.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Plugins;
using Nop.Services.Shipping;
using Task = System.Threading.Tasks.Task;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    private async Task<(IList<CategoryParameter>? Parameters, string? Error)> GetCategoryParametersAsync(string categoryId, AllegroAccount account)
    {
        // A blank id returns null parameters and a message without calling the API.
        if (string.IsNullOrWhiteSpace(categoryId))
            return (null, "Brak ID kategorii.");

        // Entries are keyed by the trimmed id and the sandbox flag, so they are shared across
        // accounts on the same environment.
        var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(AllegroDefaults.ParametersCacheKey, categoryId.Trim(), account.UseSandbox);
        cacheKey.CacheTime = AllegroDefaults.CategoryCacheTime;

        var cached = await _staticCacheManager.GetAsync<List<CategoryParameter>>(cacheKey);
        if (cached != null)
            return (cached, null);

        var response = await _allegroHttpClient.GetCategoryParametersAsync(account, categoryId);

        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Error, $"Allegro category parameters error for '{categoryId}': {response.Error}", response.FormatDetails());
            // The returned error repeats the logged message, including the category id.
            return (null, $"Allegro category parameters error for '{categoryId}': {response.Error}");
        }

        // Parameters without an id are dropped before caching, and an empty list is cached as
        // well.
        var parameters = response.Data?.Parameters?.Where(parameter => !string.IsNullOrWhiteSpace(parameter.Id)).ToList() ?? new List<CategoryParameter>();
        await _staticCacheManager.SetAsync(cacheKey, parameters);

        return (parameters, null);
    }

    public async Task<(IList<AllegroListItem>? Items, string? Error)> SearchCategoriesAsync(string name, AllegroAccount account)
    {
        // A blank search term returns an empty list with no error and skips the call.
        if (string.IsNullOrWhiteSpace(name))
            return (new List<AllegroListItem>(), null);

        if (!AllegroAccountService.HasCredentials(account))
            return (new List<AllegroListItem>(), "Brak APIKey albo ClientKey.");

        // Search results are not cached, unlike categories and parameters.
        var response = await _allegroHttpClient.GetMatchingCategoriesAsync(account, name);
        if (!response.IsSuccess)
        {
            await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Error, $"Allegro category search error for '{name}': {response.Error}", response.FormatDetails());
            return (new List<AllegroListItem>(), response.Error);
        }

        // Each match is keyed by its category id and displayed as the path GetCategoryPath builds
        // for it.
        var items = response.Data?.Categories?
            .Where(category => !string.IsNullOrWhiteSpace(category.Id))
            .Select(category => new AllegroListItem(category.Id!, GetCategoryPath(category)))
            .ToList() ?? new List<AllegroListItem>();

        return (items, null);
    }
}
