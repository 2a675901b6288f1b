using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents an Allegro account's eligibility and listing status for a product.
/// </summary>
public record ProductPanelAccountModel : BaseNopModel
{
    #region Ctor

    public ProductPanelAccountModel()
    {
        Listings = new List<ListingModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the account ID.
    /// </summary>
    public int AccountId { get; set; }

    /// <summary>
    /// Gets or sets the account name.
    /// </summary>
    public string AccountName { get; set; }

    /// <summary>
    /// Gets or sets whether the account is connected.
    /// </summary>
    public bool IsConnected { get; set; }

    /// <summary>
    /// Gets or sets the category override.
    /// </summary>
    public string CategoryOverride { get; set; }

    /// <summary>
    /// Gets or sets the mapped Allegro category ID.
    /// </summary>
    public string MappedCategoryId { get; set; }

    /// <summary>
    /// Gets or sets the mapped Allegro category name.
    /// </summary>
    public string MappedCategoryName { get; set; }

    /// <summary>
    /// Gets or sets the reason for ineligibility.
    /// </summary>
    public string IneligibilityReason { get; set; }

    /// <summary>
    /// Gets or sets the product listings on this account.
    /// </summary>
    public IList<ListingModel> Listings { get; set; }

    #endregion
}
