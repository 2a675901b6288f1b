/*
 * Carries one marketplace account's settings between the admin edit form and the controller, on
 * top of the entity id supplied by the nopCommerce base model. Scalar properties are filled by
 * model binding from the posted form. Each Available* list holds the options for the
 * selected-value property just above it. Those lists are not part of the posted form, so after
 * binding they keep their empty initial value until the controller refills them. With nullable
 * annotations on, ASP.NET Core MVC treats every non-nullable string here as implicitly required
 * unless that behaviour is switched off, so only the string? properties may arrive empty without a
 * validation error.
 */
#nullable enable

using System.ComponentModel.DataAnnotations;
using FluentValidation;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models
{
    /// <summary>
    /// Being a record, two instances compare equal when all properties match, and the list
    /// properties count as equal only when they are the same list object.
    /// </summary>
    public record AccountModel : BaseNopEntityModel
    {
        #region Konto

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.Name")]
        public string Name { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.Active")]
        public bool Active { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.StoreId")]
        public int StoreId { get; set; }

        /// <summary>
        /// The collection expression starts each list as an empty list rather than null, so a view
        /// can enumerate it even when nothing was loaded. StoreId binds to the Value of whichever
        /// item is chosen.
        /// </summary>
        public IList<SelectListItem> AvailableStores { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.DisplayOrder")]
        public int DisplayOrder { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ClientId")]
        public string ClientId { get; set; }

        /// <summary>
        /// NoTrim keeps nopCommerce's binder from trimming the posted string, so leading or
        /// trailing spaces stay part of the secret. The Password data type makes the input render
        /// with type password, and ASP.NET Core leaves a password input's value empty, so this
        /// arrives null or empty unless the secret is typed again.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ClientSecret")]
        [NoTrim]
        [DataType(DataType.Password)]
        public string? ClientSecret { get; set; }
        /// <summary>
        /// Kept apart from ClientSecret, so a form can show whether a secret exists even though the
        /// password input itself comes back empty.
        /// </summary>
        public bool HasClientSecret { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.UseSandbox")]
        public bool UseSandbox { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.RedirectUri")]
        public string RedirectUri { get; set; }

        public string AppsConsoleUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.IsConnected")]
        public bool IsConnected { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.SellerLogin")]
        public string? SellerLogin { get; set; }

        public string? SellerId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.MarketplaceId")]
        public string MarketplaceId { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.CurrencyCode")]
        public string CurrencyCode { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.Language")]
        public string? Language { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ConnectedOn")]
        public DateTime? ConnectedOn { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.LastError")]
        public string? LastError { get; set; }
        #endregion

        #region Ustawienia publikacji

        /// <summary>
        /// Bound from the chosen option's string Value. Because the type is a non-nullable int, an
        /// empty or non-numeric value adds a model-state error rather than quietly becoming 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ListingMode")]
        public int ListingModeId { get; set; }

        /// <summary>
        /// Supplies ListingModeId's options. Each item's Value must parse as an int or binding
        /// fails as described above.
        /// </summary>
        public IList<SelectListItem> AvailableListingModes { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ProductKey")]
        public int ProductKeyId { get; set; }

        public IList<SelectListItem> AvailableProductKeys { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.SkuPrefix")]
        public string? SkuPrefix { get; set; }

        /// <summary>
        /// Non-nullable, so under implicit-required validation a form posted with the empty option
        /// selected here fails. The nullable policy ids below can be left empty.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ShippingRatesId")]
        public string ShippingRatesId { get; set; }

        public IList<SelectListItem> AvailableShippingRates { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ReturnPolicyId")]
        public string? ReturnPolicyId { get; set; }

        public IList<SelectListItem> AvailableReturnPolicies { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ImpliedWarrantyId")]
        public string? ImpliedWarrantyId { get; set; }

        public IList<SelectListItem> AvailableImpliedWarranties { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.WarrantyId")]
        public string? WarrantyId { get; set; }

        public IList<SelectListItem> AvailableWarranties { get; set; } = [];

        /// <summary>
        /// The id is a string, so option Values in AvailableHandlingTimes are passed through as
        /// posted, with no parsing.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.HandlingTime")]
        public string HandlingTime { get; set; }

        public IList<SelectListItem> AvailableHandlingTimes { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.LocationCity")]
        public string LocationCity { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.LocationPostCode")]
        public string LocationPostCode { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.LocationProvince")]
        public string? LocationProvince { get; set; }

        public IList<SelectListItem> AvailableProvinces { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.LocationCountryCode")]
        public string LocationCountryCode { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.InvoiceType")]
        public string InvoiceType { get; set; }

        public IList<SelectListItem> AvailableInvoiceTypes { get; set; } = [];

        /// <summary>
        /// The UIHint makes MVC render this with the editor template named DecimalNullable. Null
        /// means no value was entered, which stays distinct from an explicit 0.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.VatRate")]
        [UIHint("DecimalNullable")]
        public decimal? VatRate { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ResponsibleProducerId")]
        public string? ResponsibleProducerId { get; set; }

        public IList<SelectListItem> AvailableResponsibleProducers { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ResponsiblePersonId")]
        public string? ResponsiblePersonId { get; set; }

        public IList<SelectListItem> AvailableResponsiblePersons { get; set; } = [];

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.SafetyInformation")]
        public string SafetyInformation { get; set; }

        #endregion

        #region Publikacja ofert

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.IncludeImages")]
        public bool IncludeImages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.IncludeDescription")]
        public bool IncludeDescription { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ActivateOffers")]
        public bool ActivateOffers { get; set; }

        /// <summary>
        /// Non-nullable like the other plain strings, so if a view posts this field back, an empty
        /// value triggers implicit-required validation.
        /// </summary>
        public string ListsError { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.UploadPrices")]
        public bool UploadPrices { get; set; }

        /// <summary>
        /// Non-nullable, so a missing or empty field keeps the default 0 instead of null. Nothing
        /// in this class limits its range or sign.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.PriceMarkupPercent")]
        public decimal PriceMarkupPercent { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.UploadQuantities")]
        public bool UploadQuantities { get; set; }

        /// <summary>
        /// Like MaxQuantity and DefaultQuantity, this is a plain int with no range attribute, so
        /// negative values pass binding unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.QuantityReserve")]
        public int QuantityReserve { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.MaxQuantity")]
        public int MaxQuantity { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.DefaultQuantity")]
        public int DefaultQuantity { get; set; }

        #endregion

        #region Zamówienia

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ImportOrders")]
        public bool ImportOrders { get; set; }

        /// <summary>
        /// The UIHint selects the DateTimeNullable editor template. The value is bound exactly as
        /// posted, and this class does no time-zone conversion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ImportOrdersFrom")]
        [UIHint("DateTimeNullable")]
        public DateTime? ImportOrdersFrom { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.LastOrdersSync")]
        public DateTime? LastOrdersSync { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.ImportFulfillmentOrders")]
        public bool ImportFulfillmentOrders { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.MarkAsProcessing")]
        public bool MarkAsProcessing { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.UseOneCustomerForAllOrders")]
        public bool UseOneCustomerForAllOrders { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.VirtualCustomerEmail")]
        public string VirtualCustomerEmail { get; set; }

        /// <summary>
        /// Holds the chosen item of AvailableUnknownProductBehaviours, parsed to int in the same
        /// way as ListingModeId.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.UnknownProductBehaviour")]
        public int UnknownProductBehaviourId { get; set; }

        public IList<SelectListItem> AvailableUnknownProductBehaviours { get; set; } = [];
        #endregion

        #region Śledzenie przesyłek

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.UploadTracking")]
        public bool UploadTracking { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.DefaultCarrierId")]
        public string DefaultCarrierId { get; set; }

        public IList<SelectListItem> AvailableCarriers { get; set; } = [];

        /// <summary>
        /// Nullable free text, so it may be left blank. Its format is not enforced anywhere in this
        /// model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Account.Fields.CarrierMapping")]
        public string? CarrierMapping { get; set; }

        /// <summary>
        /// Held as one string rather than a list, so any set of ids it carries is packed and
        /// unpacked outside this class.
        /// </summary>
        public string CarrierIds { get; set; }

        #endregion

        /// <summary>
        /// Has no display-name attribute, unlike the form fields, so a view needs its own label if
        /// it shows this. Being non-nullable, it also falls under implicit-required validation if
        /// it is posted.
        /// </summary>
        public string StoreName { get; set; }

        public string ListingMode { get; set; }

        /// <summary>
        /// A plain string, so any counts it holds arrive already formatted and this model does no
        /// arithmetic on them.
        /// </summary>
        public string ListingCounts { get; set; }
    }
}
