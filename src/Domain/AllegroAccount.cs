/*
 * Persisted nopCommerce entity (BaseEntity supplies the Id) that keeps one marketplace account's
 * settings in flat properties: store binding, API credentials and tokens, seller identity, listing
 * defaults, price and stock rules, order import and tracking options, and audit timestamps. It has
 * no behaviour beyond three enum properties that are views over int id columns. Whatever code
 * reads or writes the record is responsible for checking every value.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Allegro.Domain;

public class AllegroAccount : BaseEntity
{
    public string Name { get; set; }

    public bool Active { get; set; }

    public int StoreId { get; set; }

    public int DisplayOrder { get; set; }

    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public bool UseSandbox { get; set; }

    public string RefreshToken { get; set; }

    public string OAuthState { get; set; }

    public string SellerId { get; set; }

    public string SellerLogin { get; set; }

    public string MarketplaceId { get; set; }

    public string CurrencyCode { get; set; }

    public string Language { get; set; }

    /// <summary>
    /// Nullable, so null means no connection time is stored. The Utc in this and the other date
    /// names is only a naming marker, because DateTime itself does not enforce the kind.
    /// </summary>
    public DateTime? ConnectedOnUtc { get; set; }

    public string LastError { get; set; }

    public int ListingModeId { get; set; }

    /// <summary>
    /// Computed view with no storage of its own: reading casts ListingModeId and writing overwrites
    /// it, so the two always agree. An int with no matching enum member is returned as-is rather
    /// than rejected.
    /// </summary>
    public ListingMode ListingMode
    {
        get => (ListingMode)ListingModeId;
        set => ListingModeId = (int)value;
    }

    public int ProductKeyId { get; set; }

    /// <summary>
    /// Same int-backed pattern as ListingMode, here over ProductKeyId.
    /// </summary>
    public ProductKey ProductKey
    {
        get => (ProductKey)ProductKeyId;
        set => ProductKeyId = (int)value;
    }

    public string SkuPrefix { get; set; }

    public string ShippingRatesId { get; set; }

    public string ReturnPolicyId { get; set; }

    public string ImpliedWarrantyId { get; set; }
    
    public string WarrantyId { get; set; }

    public string HandlingTime { get; set; }

    public string LocationCity { get; set; }

    public string LocationPostCode { get; set; }

    public string LocationProvince { get; set; }

    public string LocationCountryCode { get; set; }

    public string InvoiceType { get; set; }

    /// <summary>
    /// Nullable, unlike PriceMarkupPercent, so an unset rate can be told apart from a rate of zero.
    /// </summary>
    public decimal? VatRate { get; set; }
    
    public string ResponsibleProducerId { get; set; }

    public string ResponsiblePersonId { get; set; }

    public string SafetyInformation { get; set; }

    public bool IncludeImages { get; set; }

    public bool IncludeDescription { get; set; }

    public bool ActivateOffers { get; set; }

    public bool UploadPrices { get; set; }

    public decimal PriceMarkupPercent { get; set; }

    public bool UploadQuantities { get; set; }

    public int QuantityReserve { get; set; }

    public int MaxQuantity { get; set; }

    public int DefaultQuantity { get; set; }

    public bool ImportOrders { get; set; }

    public DateTime? ImportOrdersFromUtc { get; set; }

    public DateTime? LastOrdersSyncUtc { get; set; }

    public bool ImportFulfillmentOrders { get; set; }
    
    public bool MarkAsProcessing { get; set; }

    public bool UseOneCustomerForAllOrders { get; set; }

    public string VirtualCustomerEmail { get; set; }

    public int UnknownProductBehaviourId { get; set; }

    /// <summary>
    /// Same int-backed view, over UnknownProductBehaviourId; out-of-range ints pass through the
    /// cast unchanged.
    /// </summary>
    public UnknownProductBehaviour UnknownProductBehaviour
    {
        get => (UnknownProductBehaviour)UnknownProductBehaviourId;
        set => UnknownProductBehaviourId = (int)value;
    }

    public bool UploadTracking { get; set; }

    public string DefaultCarrierId { get; set; }

    public string CarrierMapping { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
