/*
 * Maps Allegro checkout line items to store products, keeps the local record of each imported
 * Allegro order, and pushes fulfillment status back to Allegro. Product matching tries listing and
 * SKU lookups first, and only then falls back to a virtual product or a newly created unpublished
 * product, depending on the account setting. The order record and the fulfillment call share the
 * stored revision: SetFulfillmentStatusAsync sends record.Revision and, after a refresh, saves the
 * new revision together with the status.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Services.Catalog;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager
{
    /// <summary>
    /// Lookup order is: a listing found by the offer's external id, then a store product or
    /// combination with that SKU, then a listing found by the Allegro offer id; the first lookup
    /// that returns a product wins. Only when all three miss does UnknownProductBehaviour decide.
    /// Any value other than UseOneVirtualProduct and SkipOrder takes the default branch, which
    /// creates one product per offer.
    /// </summary>
    protected virtual async Task<(Product Product, ProductAttributeCombination Combination)> FindOrderItemProductAsync(AllegroAccount account, CheckoutFormLineItem lineItem)
    {
        // Missing values become empty strings, so the lookups below and the fallback SKU never
        // receive null.
        var sku = lineItem.Offer?.External?.Id?.Trim() ?? string.Empty;
        var offerId = lineItem.Offer?.Id?.Trim() ?? string.Empty;

        var listing = await _listingService.GetListingBySkuAsync(account.Id, sku);
        var byListing = await GetListingProductAsync(listing);
        if (byListing.Product != null)
            return byListing;

        var byNopSku = await GetProductAndCombinationBySkuAsync(sku, account);
        if (byNopSku.Product != null)
            return byNopSku;

        listing = await _listingService.GetListingByOfferIdAsync(account.Id, offerId);
        var byOfferListing = await GetListingProductAsync(listing);
        if (byOfferListing.Product != null)
            return byOfferListing;

        switch (account.UnknownProductBehaviour)
        {
            case UnknownProductBehaviour.UseOneVirtualProduct:
            {
                // All unmatched items share one product identified by
                // AllegroDefaults.VirtualProductSku. It is created on first need and reused while
                // IsValidProduct accepts it, always without a combination.
                var virtualProduct = await _productService.GetProductBySkuAsync(AllegroDefaults.VirtualProductSku);
                if (IsValidProduct(virtualProduct))
                    return (virtualProduct, null);

                virtualProduct = CreateUnpublishedProduct(AllegroDefaults.VirtualProductSku, AllegroDefaults.VirtualProductName, 0m);
                await _productService.InsertProductAsync(virtualProduct);
                return (virtualProduct, null);
            }
            default:
            {
                // Without an external id, the offer id forms the SKU, e.g. offer 123 gives
                // allegro-123, so later orders for the same offer find the product created the
                // first time.
                var productSku = string.IsNullOrEmpty(sku) ? "allegro-" + offerId : sku;
                var fallback = await _productService.GetProductBySkuAsync(productSku);
                if (IsValidProduct(fallback))
                    return (fallback, null);

                var name = string.IsNullOrWhiteSpace(lineItem.Offer?.Name)
                    ? ("Allegro " + offerId).Trim()
                    : lineItem.Offer.Name.Trim();
                // The line item price is parsed and rounded to two decimals, e.g. 19.999 becomes
                // 20.00. The creation is logged as a warning against the new product id.
                var product = CreateUnpublishedProduct(productSku, name, Math.Round(ParseAmount(lineItem.Price), 2));
                await _productService.InsertProductAsync(product);
                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Warning,
                    $"Created unpublished product for Allegro offer {offerId}, SKU {sku}, name {name}.",
                    null, 0, product.Id, sku);
                return (product, null);
            }
            // Returns no product and no combination, and nothing is created.
            case UnknownProductBehaviour.SkipOrder:
                return (null, null);
        }
    }

    /// <summary>
    /// Builds an unpublished simple product with inventory management off, so stock is not tracked
    /// for it; SKU and name are cut to 400 characters. The caller is responsible for inserting it.
    /// </summary>
    protected static Product CreateUnpublishedProduct(string sku, string name, decimal price)
    {
        var now = DateTime.UtcNow;
        return new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            Sku = CommonHelper.EnsureMaximumLength(sku, 400),
            Name = CommonHelper.EnsureMaximumLength(name, 400),
            Published = false,
            Price = price,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            LowStockActivity = LowStockActivity.Nothing,
            ManageInventoryMethod = ManageInventoryMethod.DontManageStock,
            IsShipEnabled = true,
            CreatedOnUtc = now,
            UpdatedOnUtc = now
        };
    }

    /// <summary>
    /// Creates the record when none is passed, setting account, trimmed checkout form id and
    /// creation time only then. On every call it overwrites the status, buyer and payment fields
    /// from the current form, then inserts or updates and returns the same instance.
    /// </summary>
    protected virtual async Task<AllegroOrder> SaveOrderRecordAsync(AllegroAccount account, AllegroOrder record, CheckoutForm form, AllegroOrderImportStatus importStatus, int orderId, AllegroTrackingStatus trackingStatus, string error = null)
    {
        var now = DateTime.UtcNow;
        var isNew = record == null;
        record ??= new AllegroOrder
        {
            AccountId = account.Id,
            CheckoutFormId = form.Id.Trim(),
            CreatedOnUtc = now
        };

        record.StoreId = account.StoreId;
        record.OrderId = orderId;
        record.AllegroStatus = form.Status;
        record.FulfillmentStatus = form.Fulfillment?.Status;
        record.FulfillmentProvider = form.Fulfillment?.Provider?.Id;
        record.Revision = CommonHelper.EnsureMaximumLength(form.Revision, 20);
        record.BuyerLogin = CommonHelper.EnsureMaximumLength(form.Buyer?.Login, 100);
        record.PaymentType = form.Payment?.Type;
        // Both dates keep their stored value when the form has none that parses, so a partial form
        // does not erase them.
        record.BoughtAtUtc = GetBoughtAt(form) ?? record.BoughtAtUtc;
        record.AllegroUpdatedAtUtc = ParseDate(form.UpdatedAt) ?? record.AllegroUpdatedAtUtc;
        record.ImportStatus = importStatus;
        record.TrackingStatus = trackingStatus;
        // LastError is replaced from the error argument on every save.
        record.LastError = CommonHelper.EnsureMaximumLength(error, 4000);
        record.UpdatedOnUtc = now;

        if (isNew)
            await _allegroOrderService.InsertAsync(record);
        else
            await _allegroOrderService.UpdateAsync(record);

        return record;
    }

    /// <summary>
    /// A 409 Conflict is treated as a stale revision: the form is refetched, its revision is put on
    /// the record, and the call is retried once. The new status and revision are saved only after a
    /// successful response. On failure the error and formatted details are returned, and nothing is
    /// written to the database.
    /// </summary>
    protected virtual async Task<(string Error, string Details)> SetFulfillmentStatusAsync(AllegroAccount account, AllegroOrder record, string status)
    {
        var response = await _allegroHttpClient.SetFulfillmentStatusAsync(account, record.CheckoutFormId, record.Revision, status);
        if (response.StatusCode == (int)HttpStatusCode.Conflict)
        {
            var refreshed = await _allegroHttpClient.GetCheckoutFormAsync(account, record.CheckoutFormId);
            if (!refreshed.IsSuccess || refreshed.Data == null)
                return (refreshed.Error, refreshed.FormatDetails());

            record.Revision = CommonHelper.EnsureMaximumLength(refreshed.Data.Revision, 20);
            response = await _allegroHttpClient.SetFulfillmentStatusAsync(account, record.CheckoutFormId, record.Revision, status);
        }

        if (!response.IsSuccess)
            return (response.Error, response.FormatDetails());

        record.FulfillmentStatus = status;
        await _allegroOrderService.UpdateAsync(record);
        return (null, response.FormatDetails());
    }
}
