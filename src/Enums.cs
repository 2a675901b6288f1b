/*
 * Declares the enumerations for license state and for the marketplace domain: listing, tracking
 * and order-import states, log levels and areas, and the choices for unknown products, product
 * matching, logging, listing mode and product keys.
 */
namespace MelveVo.Plugin.Marketplace.Allegro
{
    public enum LicenseStatus
    {
        /// <summary>
        /// Unregistered is 0, so it is the value of any LicenseStatus left uninitialized.
        /// </summary>
        Unregistered = 0,
        Registered = 1,
        Expired = 3,
        BadProof = 4,
        BadSerialNumber = 5,
        Development = 6,
        ContactToSupport = 7,
        TrialExpired = 8
    }
}

namespace MelveVo.Plugin.Marketplace.Allegro.Domain
{
    /// <summary>
    /// No member is 0, so default(AllegroListingStatus) matches no named status.
    /// </summary>
    public enum AllegroListingStatus
    {
        Pending = 10,
        Submitted = 20,
        Active = 30,
        Inactive = 40,
        Ended = 45,
        Error = 50,
        Abandoned = 60,
        Removed = 70,
        Skipped = 80
    }

    public enum AllegroTrackingStatus
    {
        /// <summary>
        /// NotRequired is 0, so it is the value of any AllegroTrackingStatus left uninitialized.
        /// </summary>
        NotRequired = 0,
        WaitingForShipment = 5,
        Pending = 10,
        Sent = 20,
        Failed = 30,
        Abandoned = 40
    }

    /// <summary>
    /// Without a zero member, a default value matches none of these outcomes.
    /// </summary>
    public enum AllegroOrderImportStatus
    {
        Imported = 10,
        Skipped = 20,
        Failed = 30
    }

    public enum AllegroLogLevel
    {
        Success = 10,
        Warning = 20,
        Error = 30
    }

    public enum AllegroLogType
    {
        Connection = 10,
        Catalog = 20,
        Listing = 30,
        PriceQuantity = 40,
        OrderImport = 50,
        Tracking = 60,
        Maintenance = 70
    }

    public enum UnknownProductBehaviour
    {
        /// <summary>
        /// CreateUnpublishedProduct is 0, so it is the default choice.
        /// </summary>
        CreateUnpublishedProduct = 0,
        UseOneVirtualProduct = 10,
        SkipOrder = 20
    }

    public enum ProductMatchMode
    {
        /// <summary>
        /// EanOnly is 0, so it is the default.
        /// </summary>
        EanOnly = 0,
        EanOrCreateProduct = 10
    }

    public enum IntegrationLogMode
    {
        /// <summary>
        /// All is 0, so it is the default.
        /// </summary>
        All = 0,
        WarningsAndErrors = 10,
        ErrorsOnly = 20
    }

    public enum ListingMode
    {
        /// <summary>
        /// Manual is 0, so it is the default.
        /// </summary>
        Manual = 0,
        Automatic = 10
    }

    public enum ProductKey
    {
        /// <summary>
        /// Sku is 0, so it is the default key.
        /// </summary>
        Sku = 0,
        Id = 1,
        Gtin = 2,
        ManufacturerPartNumber = 3
    }
}
