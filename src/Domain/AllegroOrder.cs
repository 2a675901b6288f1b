/*
 * Persisted record of one marketplace order, keyed by CheckoutFormId and linked to a local
 * OrderId. It holds the marketplace and fulfillment status, revision, buyer and payment info,
 * import and tracking state with retry scheduling, and a PII deletion timestamp. Apart from the
 * two enum views, it is plain data.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Allegro.Domain;

public class AllegroOrder : BaseEntity
{
    public int AccountId { get; set; }

    public int StoreId { get; set; }

    public string CheckoutFormId { get; set; }

    public int OrderId { get; set; }
    
    public string AllegroStatus { get; set; }

    public string FulfillmentStatus { get; set; }

    public string FulfillmentProvider { get; set; }
    
    public string Revision { get; set; }
    
    public string BuyerLogin { get; set; }
    
    public string PaymentType { get; set; }
    
    public DateTime? BoughtAtUtc { get; set; }

    public DateTime? AllegroUpdatedAtUtc { get; set; }

    public int ImportStatusId { get; set; }

    /// <summary>
    /// Both status properties here are views over their int ids. Setting one rewrites its id, and
    /// reading an unknown id gives an undefined enum value rather than throwing.
    /// </summary>
    public AllegroOrderImportStatus ImportStatus
    {
        get => (AllegroOrderImportStatus)ImportStatusId;
        set => ImportStatusId = (int)value;
    }

    public int TrackingStatusId { get; set; }

    public AllegroTrackingStatus TrackingStatus
    {
        get => (AllegroTrackingStatus)TrackingStatusId;
        set => TrackingStatusId = (int)value;
    }

    public int TrackingAttempts { get; set; }

    public DateTime? NextTrackingAttemptOnUtc { get; set; }

    public string LastError { get; set; }

    /// <summary>
    /// Nullable, so null means no deletion time has been recorded for this order.
    /// </summary>
    public DateTime? PiiDeletedOnUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
