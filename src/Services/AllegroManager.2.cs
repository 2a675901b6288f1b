/*
 * Sends listings to the marketplace in groups, building one payload per group and writing each
 * row's outcome back onto its stored listing while counting it in the shared run result. Rows are
 * handled before problems, so a product reported in both ends up failed. Each listing is saved as
 * soon as it changes.
 */
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Common;
using Nop.Data;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.ExportImport.Help;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Microsoft.AspNetCore.Http;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Security;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using Nop.Services.Tax;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MelveVo.Plugin.Marketplace.Allegro.Filters;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

public partial class AllegroManager : IAllegroManager
{
    #region upload rows

    protected virtual async Task UploadListingRowsAsync(AllegroAccount account, IList<AllegroListing> listings, bool force, AllegroRunResult result)
    {
        // Each group of up to 100 is built and fully handled before the next group starts.
        foreach (var batch in Chunk(listings, 100))
        {
            var payload = await BuildListingPageAsync(account, batch);

            // A group without a result changes no listing and no counter.
            if (payload.Result == null)
                continue;

            foreach (var row in payload.Result.Results.Where(p => p.ProductId > 0))
            {
                // Only the first listing with the row's product id is matched; later duplicates in
                // the group stay untouched.
                var listing = batch.FirstOrDefault(p => p.ProductId == row.ProductId);
                if (listing == null)
                    continue;

                // A listing is skipped only when it already has an external id, its stored hash
                // equals the fresh one and force is off; a changed hash or force sends it again.
                if (!string.IsNullOrWhiteSpace(listing.ExternalId) && (listing.RawHash == payload.Hashes[listing.ProductId]) && !force)
                {
                    result.Skipped++;
                    continue;
                }

                var response = await _allegroService.UpsertListingAsync(account, row);
                // Both ids come from the row; only the offer link is read from the response.
                listing.ExternalId = row.ExternalId;
                listing.RemoteId = row.ExternalId;
                listing.OfferUrl = response.Url;
                listing.RawPayloadJson = JsonConvert.SerializeObject(row);
                listing.RawHash = payload.Hashes[listing.ProductId];
                listing.Status = ListingStatus.Uploaded;
                listing.UploadedOnUtc = DateTime.UtcNow;
                listing.LastSyncedOnUtc = DateTime.UtcNow;
                // A success wipes any error left by an earlier failed run.
                listing.LastError = null;
                await _allegroListingService.UpdateListingAsync(listing);
                result.Uploaded++;
            }

            foreach (var problem in payload.Result.Problems.Where(p => p.ProductId > 0))
            {
                var listing = batch.FirstOrDefault(p => p.ProductId == problem.ProductId);
                if (listing == null)
                    continue;

                listing.Status = ListingStatus.Failed;
                // The problem's messages become both the block reason and the last error.
                listing.IsBlocked = true;
                listing.BlockReason = problem.Messages;
                listing.LastError = problem.Messages;
                listing.LastSyncedOnUtc = DateTime.UtcNow;
                await _allegroListingService.UpdateListingAsync(listing);
                result.Failed++;
            }
        }
    }

    #endregion
}
