/*
 * Fetches marketplace categories under a parent and the list of carriers, caching each per sandbox
 * or production environment. Both log a failed HTTP call and return an empty list with the error
 * text. Only successful results are cached, after removing items with a blank id.
 */
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Web.Framework.Models.Extensions;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Marketplace.Allegro.Services
{
    public partial class AllegroManager
    {
        #region Methods

        public virtual async Task<(IList<CategoryItem>, string)> GetCategoriesAsync(AllegroAccount account, string parentId)
        {
            // This checks credentials only, whereas GetCarriersAsync requires a connected account.
            if (!AllegroAccountService.HasCredentials(account))
                return (new List<CategoryItem>(), global::b.a("", 60590));

            // A null parent id becomes the empty string, and trimming makes " 123" and "123" share
            // one cache entry.
            parentId = parentId?.Trim() ?? string.Empty;

            // The key holds the parent id and sandbox flag but no account id, so accounts on the
            // same environment share cached categories.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(AllegroDefaults.CategoriesCacheKey, parentId, account.UseSandbox);
            cacheKey.CacheTime = AllegroDefaults.CategoryCacheTime;

            var cachedCategories = await _staticCacheManager.GetAsync(cacheKey, default(List<CategoryItem>));
            if (cachedCategories != null)
                return (cachedCategories, null);

            var response = await _allegroHttpClient.GetCategoriesAsync(account, parentId);
            if (!response.IsSuccess)
            {
                // Failures are logged as errors and are not cached, so the next call retries.
                await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Error, string.Concat(global::b.a("", 60143), response.Error), response.FormatDetails(), 0, 0, null);
                return (new List<CategoryItem>(), response.Error);
            }

            var categories = response.Data?.Categories?
                .Where(category => !string.IsNullOrWhiteSpace(category.Id))
                .ToList() ?? new List<CategoryItem>();

            // An empty successful result is cached too, since only null counts as a cache miss.
            await _staticCacheManager.SetAsync(cacheKey, categories);

            return (categories, null);
        }

        public virtual async Task<(IList<AllegroListItem> Carriers, string Error)> GetCarriersAsync(AllegroAccount account)
        {
            // A disconnected account gets an empty list and no error.
            if (!AllegroAccountService.IsConnected(account))
                return (new List<AllegroListItem>(), null);

            // Keyed only by the sandbox flag, carriers are shared by all accounts on an
            // environment and kept for the category cache time.
            var cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(AllegroDefaults.CarriersCacheKey, account.UseSandbox);
            cacheKey.CacheTime = AllegroDefaults.CategoryCacheTime;

            var cachedCarriers = await _staticCacheManager.GetAsync(cacheKey, default(List<AllegroListItem>));
            if (cachedCarriers != null)
                return (cachedCarriers, null);

            var response = await _allegroHttpClient.GetCarriersAsync(account);
            if (!response.IsSuccess)
            {
                // Carrier failures are logged as warnings rather than errors.
                await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Warning, string.Concat(global::b.a("", 57801), response.Error), response.FormatDetails(), 0, 0, null);
                return (new List<AllegroListItem>(), response.Error);
            }

            var carriers = response.Data?.Items?
                .Where(item => !string.IsNullOrWhiteSpace(item.Id))
                .Select(item => new AllegroListItem(item.Id, item.Name))
                .ToList() ?? new List<AllegroListItem>();

            await _staticCacheManager.SetAsync(cacheKey, carriers);

            return (carriers, null);
        }

        #endregion
    }
}
