using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents the product editor Allegro panel model.
/// </summary>
public record ProductPanelModel : BaseNopModel
{
    #region Ctor

    public ProductPanelModel()
    {
        Accounts = new List<ProductPanelAccountModel>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the product ID.
    /// </summary>
    public int ProductId { get; set; }

    /// <summary>
    /// Gets or sets the product name.
    /// </summary>
    public string ProductName { get; set; }

    /// <summary>
    /// Gets or sets the log count.
    /// </summary>
    public int LogCount { get; set; }

    /// <summary>
    /// Gets or sets the account models for this product.
    /// </summary>
    public IList<ProductPanelAccountModel> Accounts { get; set; }

    #endregion
}
