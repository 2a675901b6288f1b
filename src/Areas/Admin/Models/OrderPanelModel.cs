/*
 * Carries one marketplace order to the admin panel as a view model: the outer record holds the
 * account, buyer, status, tracking and date fields plus a list of line records, one per ordered
 * line. Labels come from the localization resource keys in the display-name attributes, so fields
 * without that attribute get no localized label from it.
 */
using System;
using System.Collections.Generic;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models
{
    /// <summary>
    /// Widok zamówienia „Allegro” w panelu admina nopCommerce.
    /// </summary>
    public record OrderPanelModel : BaseNopEntityModel
    {
        public int OrderId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Account")]
        public string? AccountName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.CheckoutFormId")]
        public string? CheckoutFormId { get; set; }

        public string? SalesCenterUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.BuyerLogin")]
        public string? BuyerLogin { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.PaymentType")]
        public string? PaymentType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.AllegroStatus")]
        public string? AllegroStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.FulfillmentStatus")]
        public string? FulfillmentStatus { get; set; }

        public string? FulfillmentProvider { get; set; }

        /// <summary>
        /// Numeric status kept beside the ImportStatus text below, so code can compare the number
        /// while the view shows the text; nothing here keeps the two in step.
        /// </summary>
        public int ImportStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.ImportStatus")]
        public string? ImportStatus { get; set; }

        /// <summary>
        /// Same pairing as the import status: the number is held here and the display text in
        /// TrackingStatus.
        /// </summary>
        public int TrackingStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.TrackingStatus")]
        public string? TrackingStatus { get; set; }

        public DateTime? NextTrackingAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.LastError")]
        public string? LastError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.BoughtAt")]
        public DateTime? BoughtAt { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.PiiDeletedOn")]
        public DateTime? PiiDeletedOn { get; set; }

        /// <summary>
        /// Starts as an empty list, so a view can loop over it without a null check when no lines
        /// were added.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Items")]
        public IList<OrderPanelItemModel> Items { get; set; } = new List<OrderPanelItemModel>();

        public bool CanSendTracking { get; set; }
        public int LogCount { get; set; }
    }

    /// <summary>
    /// One ordered line; when left unset, QuantityOrdered defaults to zero and Sent to false.
    /// </summary>
    public record OrderPanelItemModel : BaseNopModel
    {
        public string? LineItemId { get; set; }
        public string? Sku { get; set; }
        public string? OfferId { get; set; }
        public string? OfferUrl { get; set; }
        public int QuantityOrdered { get; set; }
        public bool Sent { get; set; }
    }
}
