/*
 * Resolves an Allegro offer SKU back to a shop product and, when the SKU names a variant, the
 * attribute combination behind it. The account's SKU prefix is stripped first, and the rest is
 * matched by the account's chosen ProductKey, with products searched before combinations. As a
 * last resort, a key of CombinationSkuPrefix followed by digits is read as a combination id. That
 * match is accepted only when the SKU the listing builder produces for it equals the incoming one.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Infrastructure;
using LinqToDB;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Marketplace.Allegro.Services
{
    public partial class AllegroManager
    {
        /// <summary>
        /// Returns (null, null) when nothing matches. A returned combination comes with the product
        /// loaded by its ProductId, not with the product matched directly.
        /// </summary>
        private async Task<(Product Product, ProductAttributeCombination Combination)> GetProductAndCombinationBySkuAsync(string sku, AllegroAccount account)
        {
            // sku keeps the whole trimmed value for the comparison at the end, while key loses the
            // prefix.
            sku = sku?.Trim() ?? string.Empty;
            var key = sku;

            // The prefix is removed ignoring case: with prefix "AB-", the SKU "ab-123" gives key
            // "123". A SKU that does not start with the prefix is looked up unchanged.
            var skuPrefix = account.SkuPrefix?.Trim();
            if (!string.IsNullOrEmpty(skuPrefix) && key.StartsWith(skuPrefix, StringComparison.InvariantCultureIgnoreCase))
                key = key[skuPrefix.Length..];

            // A SKU equal to the prefix alone leaves an empty key, which is treated as no match.
            if (string.IsNullOrEmpty(key))
                return (null, null);

            Product product = null;
            ProductAttributeCombination combination = null;

            switch (account.ProductKey)
            {
                case ProductKey.Gtin:
                    // When several non-deleted products share the value, the lowest Id wins.
                    // Combinations are searched only when no valid product matched.
                    product = await _productRepository.Table.Where(p => !p.Deleted && p.Gtin == key).OrderBy(p => p.Id).FirstOrDefaultAsync();
                    if (!IsValidProduct(product))
                        combination = await _productAttributeCombinationRepository.Table.Where(pac => pac.Gtin == key).OrderBy(pac => pac.Id).FirstOrDefaultAsync();
                    break;
                case ProductKey.ManufacturerPartNumber:
                    product = await _productRepository.Table.Where(p => !p.Deleted && p.ManufacturerPartNumber == key).OrderBy(p => p.Id).FirstOrDefaultAsync();
                    if (!IsValidProduct(product))
                        combination = await _productAttributeCombinationRepository.Table.Where(pac => pac.ManufacturerPartNumber == key).OrderBy(pac => pac.Id).FirstOrDefaultAsync();
                    break;
                case ProductKey.Id:
                    // Id mode never searches combinations. A non-numeric key leaves product null
                    // and falls through to the combination-id pattern below.
                    if (int.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id))
                        product = await _productService.GetProductByIdAsync(id);
                    break;
                // Any other ProductKey value matches by SKU, trying the product first and then the
                // combination.
                default:
                    product = await _productService.GetProductBySkuAsync(key);
                    if (!IsValidProduct(product))
                        combination = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(key);
                    break;
            }

            // Fast path for a plain product hit; a combination is only set when the product check
            // failed.
            if (IsValidProduct(product) && combination == null)
                return (product, null);

            // The combination's owner replaces the rejected product. If that parent also fails
            // IsValidProduct, the lookup goes on to the pattern below.
            if (combination != null)
                product = await _productService.GetProductByIdAsync(combination.ProductId);

            if (IsValidProduct(product))
                return (product, combination);

            // Group 2 holds the digits after CombinationSkuPrefix and is parsed as a combination
            // id.
            var combinationIdMatch = Regex.Match(key, $@"^({AllegroManager.CombinationSkuPrefix})(\d+)$");
            if (combinationIdMatch.Success && int.TryParse(combinationIdMatch.Groups[2].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var combinationId))
            {
                combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);
                product = combination != null ? await _productService.GetProductByIdAsync(combination.ProductId) : null;

                if (IsValidProduct(product))
                {
                    // The id alone is not enough. The SKU generated for this account, product and
                    // combination must equal the full incoming SKU, ignoring case, so an id whose
                    // current generated SKU differs is rejected.
                    var combinationSku = _listingBuilder.GetSku(account, product, combination);
                    if (string.Equals(combinationSku, sku, StringComparison.InvariantCultureIgnoreCase))
                        return (product, combination);
                }
            }

            return (null, null);
        }
    }
}
