/*
 * Looks up a marketplace catalog product by GTIN for an account and logs the outcome. Products
 * with a blank id are ignored. A product whose publication status matches the listed value is
 * preferred, otherwise the first remaining one is used. A failed HTTP call gives a null product
 * and an error text. A search with no usable products gives null for both values.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    #region Methods

    public async Task<(CatalogProduct CatalogProduct, string ErrorMessage)> FindProductByGtinAsync(AllegroAccount account, string gtin)
    {
        var result = await _allegroHttpClient.SearchProductsByGtinAsync(account, gtin);
        if (!result.IsSuccess)
        {
            await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Error, $"{gtin} - {result.Error}", result.FormatDetails(), sku: gtin);
            return (null, $"Error: {result.Error}");
        }

        var productsFromAllegro = result.Data?.Products?.Where(product => !string.IsNullOrWhiteSpace(product.Id)).ToList() ?? [];
        // Listed status is compared case-insensitively. If none is listed, the first result with
        // an id wins. If the list is empty, the product is null and the result is still reported
        // as success.
        var listedProduct = productsFromAllegro.FirstOrDefault(product => string.Equals(product.Publication?.Status, AllegroDefaults.ProductListed, StringComparison.InvariantCultureIgnoreCase)) ?? productsFromAllegro.FirstOrDefault();

        await _logService.LogAsync(account, AllegroLogType.Catalog, AllegroLogLevel.Success, listedProduct is null ? $"{gtin} - No product found" : $"{gtin} - {listedProduct.Name} - ID: {listedProduct.Id} - {listedProduct.Category?.Id}", result.FormatDetails(), sku: gtin);

        return (listedProduct, null);
    }

    #endregion
}
