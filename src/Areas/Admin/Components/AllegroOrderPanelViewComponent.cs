/*
 * Renders an Allegro panel on the admin order details page. It takes the order id from the widget
 * data and returns empty content unless the zone is the order details block, the user may manage
 * Allegro, and an Allegro order record exists for that order. The panel model is built from that
 * record, its account, a log count and the record's items. The current admin's saved collapse flag
 * is passed through ViewBag, and the panel is rendered from a fixed plugin view path.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Common;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Components;

/// <summary>
/// View component rendering the Allegro panel in the order details page
/// </summary>
public class AllegroOrderPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IDateTimeHelper _dateTimeHelper;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly ILocalizationService _localizationService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly AllegroAccountService _accountService;
    protected readonly AllegroLogService _logService;
    protected readonly AllegroOrderService _allegroOrderService;

    #endregion

    #region Ctor

    public AllegroOrderPanelViewComponent(IDateTimeHelper dateTimeHelper,
        IGenericAttributeService genericAttributeService,
        ILocalizationService localizationService,
        IPermissionService permissionService,
        IWorkContext workContext,
        AllegroAccountService accountService,
        AllegroLogService logService,
        AllegroOrderService allegroOrderService)
    {
        _dateTimeHelper = dateTimeHelper;
        _genericAttributeService = genericAttributeService;
        _localizationService = localizationService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _logService = logService;
        _allegroOrderService = allegroOrderService;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // The widget data can be the page's entity model or a plain int. Anything else gives 0,
        // which the next check treats as "no order". For example, additionalData = 42 gives
        // orderId 42.
        var orderId = additionalData switch
        {
            BaseNopEntityModel entityModel => entityModel.Id,
            int id => id,
            _ => 0
        };

        // Returning empty content instead of an error means other zones and unsaved orders (id 0)
        // render nothing. string.Equals(string) is an ordinal, case-sensitive comparison.
        if (!widgetZone.Equals(AdminWidgetZones.OrderDetailsBlock) || orderId == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(AllegroPermissionProvider.ManageAllegro))
            return Content(string.Empty);

        // Only orders that have an Allegro record get the panel. Other store orders end here with
        // empty output.
        var record = await _allegroOrderService.GetByOrderIdAsync(orderId);
        if (record is null)
            return Content(string.Empty);

        var account = await _accountService.GetAccountByIdAsync(record.AccountId);
        // When the account cannot be loaded, the sandbox flag falls back to false, so the
        // sales-centre and offer links use the production form.
        var useSandbox = account?.UseSandbox ?? false;

        // Dates are converted from UTC to the admin's time zone, and null dates stay null.
        // AccountName falls back to "#" plus the id, e.g. "#7". CanSendTracking needs a linked
        // store order (OrderId > 0) and a tracking status other than NotRequired. LogCount asks
        // for a page of size 1 only to read TotalCount.
        var model = new OrderPanelModel
        {
            Id = record.Id,
            OrderId = record.OrderId,
            AccountName = account is null ? $"#{record.AccountId}" : AllegroModelFactory.GetAccountDisplayName(account),
            CheckoutFormId = record.CheckoutFormId,
            SalesCenterUrl = AllegroDefaults.GetSalesCenterOrderUrl(record.CheckoutFormId, useSandbox),
            BuyerLogin = record.BuyerLogin,
            PaymentType = record.PaymentType,
            AllegroStatus = record.AllegroStatus,
            FulfillmentStatus = record.FulfillmentStatus,
            FulfillmentProvider = record.FulfillmentProvider,
            ImportStatusId = record.ImportStatusId,
            ImportStatus = await _localizationService.GetLocalizedEnumAsync(record.ImportStatus),
            TrackingStatusId = record.TrackingStatusId,
            TrackingStatus = await _localizationService.GetLocalizedEnumAsync(record.TrackingStatus),
            NextTrackingAttemptOn = record.NextTrackingAttemptOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(record.NextTrackingAttemptOnUtc.Value, DateTimeKind.Utc)
                : null,
            LastError = record.LastError,
            BoughtAt = record.BoughtAtUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(record.BoughtAtUtc.Value, DateTimeKind.Utc)
                : null,
            PiiDeletedOn = record.PiiDeletedOnUtc.HasValue
                ? await _dateTimeHelper.ConvertToUserTimeAsync(record.PiiDeletedOnUtc.Value, DateTimeKind.Utc)
                : null,
            CanSendTracking = record.OrderId > 0 && record.TrackingStatus != AllegroTrackingStatus.NotRequired,
            LogCount = (await _logService.SearchLogAsync(orderId: record.OrderId, pageIndex: 0, pageSize: 1)).TotalCount
        };

        // Items are looked up by the Allegro record's Id, not the store order id. An item with an
        // empty OfferId gets no offer link.
        foreach (var item in await _allegroOrderService.GetItemsAsync(record.Id))
        {
            model.Items.Add(new OrderPanelItemModel
            {
                LineItemId = item.LineItemId,
                Sku = item.Sku,
                OfferId = item.OfferId,
                OfferUrl = string.IsNullOrEmpty(item.OfferId) ? null : AllegroDefaults.GetOfferUrl(item.OfferId, useSandbox),
                QuantityOrdered = item.QuantityOrdered,
                Sent = item.Sent
            });
        }

        // The collapse state is stored per admin customer as a generic attribute, so each admin
        // keeps their own.
        ViewBag.HideOrderBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), AllegroDefaults.HideOrderBlock);

        return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/OrderPanel.cshtml", model);
    }

    #endregion
}
