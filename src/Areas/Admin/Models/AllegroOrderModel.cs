/*
 * Carries one marketplace order for the admin area as plain values a view can show: the linked
 * account, the store order, the buyer and payment details, and the import and tracking state. It
 * is a record derived from the nopCommerce entity model base, which supplies its Id. Numeric ids
 * sit beside the display text for the same data. Each is filled separately, and nothing here keeps
 * the pair in step.
 */
using System;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Mvc.ModelBinding;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models
{
    /// <summary>
    /// Represents an Allegro order model.
    /// </summary>
    public record AllegroOrderModel : BaseNopEntityModel
    {
        #region Properties

        /// <summary>
        /// AccountName carries the text for this account, set apart from the id.
        /// </summary>
        public int AccountId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Account")]
        public string AccountName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.CheckoutFormId")]
        public string CheckoutFormId { get; set; }

        /// <summary>
        /// Has no display-name attribute, so it gets no localized label from a resource key.
        /// </summary>
        public string SalesCenterUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.OrderId")]
        public int OrderId { get; set; }

        public string CustomOrderNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Store")]
        public string StoreName { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.BuyerLogin")]
        public string BuyerLogin { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.PaymentType")]
        public string PaymentType { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.AllegroStatus")]
        public string AllegroStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.FulfillmentStatus")]
        public string FulfillmentStatus { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.BoughtAt")]
        public DateTime? BoughtAt { get; set; }

        /// <summary>
        /// Numeric import state. ImportStatus holds the text shown for it.
        /// </summary>
        public int ImportStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.ImportStatus")]
        public string ImportStatus { get; set; }

        /// <summary>
        /// Numeric tracking state, paired with the TrackingStatus text in the same way as the
        /// import pair.
        /// </summary>
        public int TrackingStatusId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.TrackingStatus")]
        public string TrackingStatus { get; set; }

        public DateTime? NextTrackingAttemptOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.LastError")]
        public string LastError { get; set; }

        /// <summary>
        /// Unlike BoughtAt and NextTrackingAttemptOn, this is not nullable, so an unset value stays
        /// at DateTime.MinValue.
        /// </summary>
        public DateTime UpdatedOn { get; set; }

        #endregion
    }
}
