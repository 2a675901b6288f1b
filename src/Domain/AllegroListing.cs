/*
 * Persisted per-offer state that ties a ProductId and CombinationId pair under an AccountId to a
 * marketplace offer. It holds identifiers, category data, status, the last price and quantity
 * sent, error and issue text, retry counters and timestamps, with no logic except the Status view.
 */
using Nop.Core;

namespace MelveVo.Plugin.Marketplace.Allegro.Domain;

public class AllegroListing : BaseEntity
{
    public int AccountId { get; set; }

    public int ProductId { get; set; }

    public int CombinationId { get; set; }

    public string Sku { get; set; }

    public string OfferId { get; set; }

    public string CatalogProductId { get; set; }

    public bool LinkedByGtin { get; set; }

    public string AllegroCategoryId { get; set; }

    public string CategoryOverride { get; set; }

    public int StatusId { get; set; }

    /// <summary>
    /// Int-backed view over StatusId. Setting it rewrites the id, and reading an unknown id yields
    /// an undefined enum value instead of an error.
    /// </summary>
    public AllegroListingStatus Status
    {
        get => (AllegroListingStatus)StatusId;
        set => StatusId = (int)value;
    }

    public string PublicationStatus { get; set; }

    public string EndedBy { get; set; }
    
    public string OperationId { get; set; }

    public string DataHash { get; set; }

    /// <summary>
    /// Nullable, like LastQuantity, so null means nothing has been stored yet, as distinct from
    /// zero.
    /// </summary>
    public decimal? LastPrice { get; set; }

    public int? LastQuantity { get; set; }

    public string LastError { get; set; }

    public string LastIssues { get; set; }

    public int Attempts { get; set; }

    public DateTime? NextAttemptOnUtc { get; set; }

    public DateTime? SubmittedOnUtc { get; set; }

    public DateTime? LastStatusCheckUtc { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }
}
