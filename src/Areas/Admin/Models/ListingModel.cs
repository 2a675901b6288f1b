/*
 * Carries one listing row for the admin pages: the product and an optional combination, offer and
 * catalog identifiers with their links, category and status data, and the outcome of the latest
 * sync attempts. It is a plain data record with no logic. BaseNopEntityModel supplies the Id, and
 * the display-name attributes give the labelled properties localized captions by resource key.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

public partial record ListingModel : BaseNopEntityModel
{
    public int AccountId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Product")]
    public int ProductId { get; set; }

    public string ProductName { get; set; }

    public int CombinationId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Type")]
    public string Type { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Sku")]
    public string Sku { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.OfferId")]
    public string OfferId { get; set; }

    public string OfferUrl { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.CatalogProductId")]
    public string CatalogProductId { get; set; }

    public string CatalogProductUrl { get; set; }

    public bool LinkedByGtin { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.AllegroCategoryId")]
    public string AllegroCategoryId { get; set; }

    public bool HasCategoryOverride { get; set; }

    /// <summary>
    /// Both the numeric StatusId and the text Status are stored, and nothing in this record keeps
    /// them in step, so the code that fills the model must.
    /// </summary>
    public int StatusId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Status")]
    public string Status { get; set; }

    public string PublicationStatus { get; set; }

    /// <summary>
    /// This is a string rather than a number, so any price formatting is done before the value is
    /// set here.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.LastPrice")]
    public string LastPrice { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.LastQuantity")]
    public int? LastQuantity { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.LastError")]
    public string LastError { get; set; }

    public string LastIssues { get; set; }

    public int Attempts { get; set; }

    /// <summary>
    /// These dates are nullable, so a listing with no scheduled retry, submission or status check
    /// leaves them unset, unlike UpdatedOn, which always holds a value.
    /// </summary>
    public DateTime? NextAttemptOn { get; set; }

    public DateTime? SubmittedOn { get; set; }

    public DateTime? LastStatusCheck { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.UpdatedOn")]
    public DateTime UpdatedOn { get; set; }
}
