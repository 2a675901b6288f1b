/*
 * Pulls Allegro checkout forms into nopCommerce orders and maintains their mapping records.
 * ImportOrdersAsync holds the static orderGate so only one run proceeds at a time and checks the
 * license. For each active account that imports orders, it ensures a connection and calls
 * ImportAccountOrdersAsync, which pages through forms changed since the account's cursor, hands
 * each to ImportCheckoutFormAsync, then retries earlier failures. ImportCheckoutFormAsync decides
 * per form whether to refresh, skip or create an order, and every outcome is tallied in one shared
 * AllegroRunResult. RetryImportAsync deletes chosen mappings and rewinds the cursor, and
 * DeletePersonalDataAsync anonymizes addresses of old orders.
 */
using System.Collections.Concurrent;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Shipping;
using Nop.Data.Migrations;
using Nop.Core.Domain.Tax;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Manager
/// </summary>
public partial class AllegroManager
{
    #region Orders

    /// <summary>
    /// Returns true only when the form failed to import and no order exists for it; every other
    /// path returns false.
    /// </summary>
    protected virtual async Task<bool> ImportCheckoutFormAsync(AllegroAccount account,
        CheckoutForm form, AllegroOrder? record, AllegroRunResult result, CheckoutForm? detail = null)
    {
        // A form with no id is ignored without touching any counter.
        if (string.IsNullOrWhiteSpace(form.Id))
            return false;

        // A record counts as imported only when it has Imported status and a positive order id.
        var alreadyImported = record != null && record.ImportStatus == AllegroOrderImportStatus.Imported && record.OrderId > 0;

        //not purchased yet: buyer is still checking out (BOUGHT / FILLED_IN). Skip until the status changes
        if (!alreadyImported && (string.Equals(form.Status, AllegroDefaults.StatusBought, StringComparison.InvariantCultureIgnoreCase) ||
            string.Equals(form.Status, AllegroDefaults.StatusFilledIn, StringComparison.InvariantCultureIgnoreCase)))
            return false;

        // Each form that gets here is counted as processed and ends in exactly one of Succeeded,
        // Skipped or Failed.
        result.Processed++;

        try
        {
            //already imported - only refresh the mapping
            if (alreadyImported)
            {
                await UpdateImportedOrderAsync(account, record!, form);
                result.Succeeded++;

                return false;
            }

            //skipped previously - refresh the mapping and keep it skipped
            if (record != null && record.ImportStatus == AllegroOrderImportStatus.Skipped)
            {
                // A record that was skipped before stays skipped here. Only its Allegro status,
                // fulfilment status and update time are refreshed, and the old time is kept when
                // the new one does not parse.
                record.AllegroStatus = form.Status;
                record.FulfillmentStatus = form.Fulfillment?.Status;
                record.AllegroUpdatedAtUtc = ParseDate(form.UpdatedAt) ?? record.AllegroUpdatedAtUtc;

                await _allegroOrderService.UpdateAsync(record);

                result.Skipped++;

                return false;
            }

            //cancelled - record the skip, it will not be imported as an nopCommerce order
            if (string.Equals(form.Status, AllegroDefaults.StatusCancelled, StringComparison.InvariantCultureIgnoreCase))
            {
                await SaveOrderRecordAsync(account, record, form, AllegroOrderImportStatus.Skipped, 0,
                    AllegroTrackingStatus.NotRequired, "Order cancelled on Allegro.");

                result.Skipped++;

                return false;
            }

            //account filter - ignore orders purchased before the configured starting date
            var boughtAtUtc = GetBoughtAt(form);
            // When the purchase time is unknown, the lifted comparison is false, so the form is
            // not filtered by the starting date.
            if (account.ImportOrdersFromUtc is not null && boughtAtUtc < account.ImportOrdersFromUtc)
            {
                await SaveOrderRecordAsync(account, record, form, AllegroOrderImportStatus.Skipped, 0,
                    AllegroTrackingStatus.NotRequired, $"Order placed before the import starting date: {account.ImportOrdersFromUtc:yyyy-MM-dd}.");

                result.Skipped++;

                return false;
            }

            //account filter - skip fulfilment / delivery orders
            if (IsFulfillmentOrder(form) && !account.ImportFulfillmentOrders)
            {
                await SaveOrderRecordAsync(account, record, form, AllegroOrderImportStatus.Skipped, 0,
                    AllegroTrackingStatus.NotRequired, "Order is a fulfilment/delivery order - fulfilment orders import is disabled for this account.");

                result.Skipped++;

                return false;
            }

            // The full form is fetched only when the caller did not pass one, and a failed fetch
            // throws into the catch below.
            if (detail == null)
            {
                var detailResponse = await _allegroHttpClient.GetCheckoutFormAsync(account, form.Id!.Trim());
                if (!detailResponse.IsSuccess || detailResponse.Data == null)
                    throw new NopException($"Get checkout form failed. {detailResponse.Error}");

                detail = detailResponse.Data;
            }

            record = await ProcessOrderAsync(account, detail, record);

            // ProcessOrderAsync saves a skipped record when a line item has no nop product, and
            // that case is logged as a warning and counted as skipped.
            if (record.ImportStatus == AllegroOrderImportStatus.Skipped)
            {
                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Warning,
                    $"Order {record.CheckoutFormId} skipped - {record.LastError}", null, 0, 0, record.CheckoutFormId);

                result.Skipped++;

                return false;
            }

            //move a NEW fulfilment status to PROCESSING right away (only when enabled)
            if (account.MarkAsProcessing && !IsFulfillmentOrder(detail))
            {
                // Only a NEW fulfilment status is moved to PROCESSING. A failure there is logged
                // as a warning, and the import still counts as a success.
                if (string.Equals(detail.Fulfillment?.Status, AllegroDefaults.FulfillmentNew, StringComparison.InvariantCultureIgnoreCase))
                {
                    var (processingError, processingDetails) = await SetFulfillmentStatusAsync(account, record, AllegroDefaults.FulfillmentProcessing);
                    if (!string.IsNullOrEmpty(processingError))
                        await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Warning,
                            $"Order {record.CheckoutFormId} fulfilment status could not be set to PROCESSING - {processingError}",
                            processingDetails, record.OrderId, 0, record.CheckoutFormId);
                }
            }

            result.Succeeded++;

            return false;
        }
        catch (Exception ex)
        {
            result.Failed++;

            // The record is read again because ProcessOrderAsync may have created the order before
            // the exception.
            var current = await _allegroOrderService.GetByCheckoutFormIdAsync(form.Id!);
            // When an order exists, the error is stored on its record and logged, the record is
            // not marked Failed, and false is returned.
            if (current?.OrderId > 0)
            {
                current.LastError = CommonHelper.EnsureMaximumLength($"Tracking upload failed. {ex.Message}", 4000);
                await _allegroOrderService.UpdateAsync(current);

                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Error,
                    $"Order {form.Id} - tracking upload failed. {ex.Message}", ex.ToString(), current.OrderId, 0, form.Id);

                return false;
            }

            // With no order behind it, the record is saved with Failed status and the exception
            // message, and true is returned.
            await SaveOrderRecordAsync(account, current, form, AllegroOrderImportStatus.Failed, 0,
                AllegroTrackingStatus.NotRequired, ex.Message);

            await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Error,
                $"Order {form.Id} - import failed. {ex.Message}", ex.ToString(), 0, 0, form.Id);

            return true;
        }
    }

    protected virtual async Task ImportAccountOrdersAsync(AllegroAccount account, AllegroRunResult result)
    {
        // The cursor saved at the end is this start time, so forms changed while the run is in
        // progress are fetched again next time.
        var runStartUtc = DateTime.UtcNow;

        //only orders changed after the last successful run are fetched (with a small overlap)
        var since = (account.LastOrdersSyncUtc ?? account.ImportOrdersFromUtc ?? account.CreatedOnUtc) - AllegroDefaults.OrdersOverlap;
        // The start point is the last successful sync, else the import start date, else the
        // account creation time, minus the overlap. It is never allowed earlier than MaxOrdersAge
        // before now.
        var maxAgeLimit = runStartUtc - AllegroDefaults.MaxOrdersAge;
        if (since < maxAgeLimit)
            since = maxAgeLimit;

        var complete = true;
        // Holds the ids seen in this run, trimmed and compared ignoring case, so the retry pass
        // does not fetch them a second time.
        var handledIds = new HashSet<string>(StringComparer.InvariantCultureIgnoreCase);
        var offset = 0;
        var page = 0;

        while (true)
        {
            // Paging stops, and the sweep counts as incomplete, when the page cap is reached or
            // the next page would pass the maximum checkout form offset. With page starting at 0,
            // at most MaxOrderPagesPerRun pages are read.
            if (page >= AllegroDefaults.MaxOrderPagesPerRun || (offset + AllegroDefaults.OrdersPageSize) > AllegroDefaults.MaxCheckoutFormOffset)
            {
                complete = false;
                break;
            }

            var response = await _allegroHttpClient.GetCheckoutFormsAsync(account, since, offset);

            // A failed page stops paging for this account, leaves the cursor where it is and adds
            // the error to the result.
            if (!response.IsSuccess)
            {
                complete = false;
                result.Errors.Add($"{account.Name}: failed to fetch checkout forms. {response.Error}");

                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Error,
                    $"Failed to fetch checkout forms from the Allegro API. {response.Error}", response.FormatDetails(), 0, 0, null);

                break;
            }

            var forms = response.Data?.CheckoutForms ?? [];

            //one round trip for the whole page instead of a lookup per order
            var records = await _allegroOrderService.GetByCheckoutFormIdsAsync(forms.Select(form => form.Id).ToList());

            foreach (var form in forms)
            {
                AllegroOrder? record = null;
                if (!string.IsNullOrWhiteSpace(form.Id))
                {
                    // Records are looked up by the trimmed id; a form with a blank id gets no
                    // record and is not added to the handled set.
                    records.TryGetValue(form.Id.Trim(), out record);
                    handledIds.Add(form.Id.Trim());
                }

                //an order mapped to another account is not imported here
                if (record != null && record.AccountId != account.Id)
                    continue;

                await ImportCheckoutFormAsync(account, form, record, result);
            }

            offset += AllegroDefaults.OrdersPageSize;
            // Paging ends on an empty page or once the offset reaches the reported total, and a
            // missing total counts as zero, ending after the first page.
            if (!forms.Any() || offset >= (response.Data?.TotalCount ?? 0))
                break;

            page++;
        }

        //advance the incremental cursor only after a complete sweep - otherwise the next run retries
        if (complete)
        {
            // The account is saved only here; the retries below do not affect the cursor.
            account.LastOrdersSyncUtc = runStartUtc;
            await _accountService.UpdateAccountAsync(account);
        }

        //retry orders that failed before - they may no longer appear in the modified-orders query
        await RetryFailedImportsAsync(account, handledIds, result);
    }

    protected virtual async Task RetryFailedImportsAsync(AllegroAccount account, ISet<string> handledIds, AllegroRunResult result)
    {
        // At most FailedImportsPerRun failed records of this account are retried per run.
        var failed = await _allegroOrderService.GetFailedImportsAsync(account.Id, AllegroDefaults.FailedImportsPerRun);
        foreach (var record in failed)
        {
            //already processed in this run
            if (handledIds.Contains(record.CheckoutFormId))
                continue;

            var detailResponse = await _allegroHttpClient.GetCheckoutFormAsync(account, record.CheckoutFormId);

            //404 - the order is gone from Allegro for good, stop retrying
            if (detailResponse.StatusCode == 404)
            {
                // The record is moved to Skipped with a fixed message and counted as skipped.
                record.ImportStatus = AllegroOrderImportStatus.Skipped;
                record.LastError = "Order no longer exists on Allegro.";
                record.UpdatedOnUtc = DateTime.UtcNow;
                await _allegroOrderService.UpdateAsync(record);

                result.Skipped++;
                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Warning,
                    $"Order {record.CheckoutFormId} - retry failed. {record.LastError}", detailResponse.FormatDetails(), 0, 0, record.CheckoutFormId);

                continue;
            }

            // Any other failed fetch changes only the error text and time on the record and counts
            // as a failure.
            if (!detailResponse.IsSuccess || detailResponse.Data == null)
            {
                record.LastError = CommonHelper.EnsureMaximumLength($"Retry failed. {detailResponse.Error}", 4000);
                record.UpdatedOnUtc = DateTime.UtcNow;
                await _allegroOrderService.UpdateAsync(record);

                result.Failed++;
                await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Error,
                    $"Order {record.CheckoutFormId} - retry failed. {record.LastError}", detailResponse.FormatDetails(), 0, 0, record.CheckoutFormId);

                continue;
            }

            // The fetched form is passed as both form and detail, so ImportCheckoutFormAsync does
            // not fetch it again, and a failed record takes the full create path because it does
            // not count as imported.
            await ImportCheckoutFormAsync(account, detailResponse.Data, record, result, detailResponse.Data);
        }
    }

    /// <summary>
    /// Imports orders of all active accounts
    /// </summary>
    /// <param name="accountId">Account identifier; null to import all active accounts</param>
    /// <param name="waitForRun">Wait for an already running import instead of reporting the skip immediately</param>
    /// <returns>Import result</returns>
    public virtual async Task<AllegroRunResult> ImportOrdersAsync(int? accountId = null, bool waitForRun = false)
    {
        var result = new AllegroRunResult();

        // With waitForRun false the gate is tried once without waiting, and with true it waits up
        // to ManualRunWait; either way a miss returns IsBusy.
        if (!await orderGate.WaitAsync(waitForRun ? AllegroDefaults.ManualRunWait : TimeSpan.Zero))
        {
            result.IsBusy = true;

            return result;
        }

        try
        {
            // The license is checked inside the gate, so a failed check still releases it through
            // finally.
            var licenseError = await CheckLicenseAsync();
            if (!string.IsNullOrEmpty(licenseError))
            {
                result.Errors.Add(licenseError!);

                return result;
            }

            var accounts = await GetActiveAccountsAsync(accountId, account => account.ImportOrders);

            foreach (var account in accounts)
            {
                // Each account runs in its own try, so an exception in one account is recorded and
                // the next account is still imported.
                try
                {
                    var tokenError = await EnsureConnectionAsync(account, AllegroLogType.OrderImport);
                    if (!string.IsNullOrEmpty(tokenError))
                    {
                        result.Errors.Add($"{account.Name}: {tokenError}");

                        continue;
                    }

                    await ImportAccountOrdersAsync(account, result);
                }
                catch (Exception ex)
                {
                    result.Errors.Add($"{account.Name}: {ex.Message}");

                    await _logService.LogAsync(account, AllegroLogType.OrderImport, AllegroLogLevel.Error,
                        $"Checkout forms import failed for {account.Name}. {ex.Message}", ex.ToString(), 0, 0, null);
                }
            }
        }
        finally
        {
            orderGate.Release();
        }

        return result;
    }

    /// <summary>
    /// Retries import of the selected orders
    /// </summary>
    /// <param name="recordIds">Order mapping record identifiers</param>
    /// <returns>Number of records marked for another import attempt</returns>
    public virtual async Task<int> RetryImportAsync(IList<int> recordIds)
    {
        var queued = 0;

        foreach (var record in await _allegroOrderService.GetByIdsAsync(recordIds))
        {
            //only a record with no order behind it - nothing to do otherwise
            if (record.OrderId > 0 || record.ImportStatus == AllegroOrderImportStatus.Imported)
                continue;

            //force next incremental run to include the order. Do not go past the start of the last sweep
            var account = await _accountService.GetAccountByIdAsync(record.AccountId);
            // The freshest known Allegro time is the last update time, else the purchase time.
            var freshestDate = record.AllegroUpdatedAtUtc ?? record.BoughtAtUtc;
            // The cursor is rewound only when that time lies before the window the next run
            // already covers. For an order last updated at 10:00, the cursor becomes 10:00 plus
            // the overlap minus one minute, so the next run starts at 09:59. The MaxOrdersAge
            // clamp in ImportAccountOrdersAsync still applies to that start.
            if (account?.LastOrdersSyncUtc is not null && freshestDate is not null &&
                freshestDate < account.LastOrdersSyncUtc.Value - AllegroDefaults.OrdersOverlap)
            {
                account.LastOrdersSyncUtc = freshestDate.Value.Add(AllegroDefaults.OrdersOverlap).AddMinutes(-1);
                await _accountService.UpdateAccountAsync(account);
            }

            //delete the mapping - the next import run processes the order again (re-fetch and create)
            await _allegroOrderService.DeleteAsync(record);
            // The count includes records whose account could not be loaded, whose cursor is
            // therefore left alone.
            queued++;
        }

        return queued;
    }

    #endregion
    #region PII cleanup

    /// <summary>
    /// Deletes buyer personal data (addresses) from imported orders older than the retention period.
    /// The order itself is kept
    /// </summary>
    public virtual async Task DeletePersonalDataAsync()
    {
        var settings = await LoadSettingsAsync();
        // A retention of zero or less turns the cleanup off.
        if (settings.PiiRetentionDays <= 0)
            return;

        // Only records older than the retention cutoff are fetched, at most PiiCleanupBatchSize
        // per call.
        var records = await _allegroOrderService.GetOrdersForPiiCleanupAsync(
            DateTime.UtcNow.AddDays(-settings.PiiRetentionDays), AllegroDefaults.PiiCleanupBatchSize);
        if (!records.Any())
            return;

        foreach (var record in records)
        {
            var order = await _orderService.GetOrderByIdAsync(record.OrderId);
            // A missing order skips anonymization, but the record is still stamped below.
            if (order != null)
            {
                await AnonymizeAddressAsync(order.BillingAddressId);
                await AnonymizeAddressAsync(order.ShippingAddressId);
            }

            //wyczyszczone - nie powtarzaj w kolejnych przebiegach
            record.PiiDeletedOnUtc = DateTime.UtcNow;
            await _allegroOrderService.UpdateAsync(record);
        }

        // One log entry covers the whole batch and counts every record handled, including those
        // whose order was missing.
        await _logService.LogAsync(null, AllegroLogType.Maintenance, AllegroLogLevel.Success,
            $"Deleted personal data of {records.Count} orders older than {settings.PiiRetentionDays} days.", null, 0, 0, null);
    }

    #endregion
}
