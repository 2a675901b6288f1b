using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents the category page Allegro panel model.
/// </summary>
public record CategoryPanelModel : BaseNopModel
{
    #region Ctor

    public CategoryPanelModel()
    {
        Accounts = new List<CategoryMapModel>();
        AccountNames = new Dictionary<int, string>();
    }

    #endregion

    #region Properties

    /// <summary>
    /// Gets or sets the category ID.
    /// </summary>
    public int CategoryId { get; set; }

    /// <summary>
    /// Gets or sets the category name.
    /// </summary>
    public string CategoryName { get; set; }

    /// <summary>
    /// Gets or sets the list of Allegro mappings for this category.
    /// </summary>
    public IList<CategoryMapModel> Accounts { get; set; }

    /// <summary>
    /// Gets or sets a dictionary of account IDs to account names.
    /// </summary>
    public IDictionary<int, string> AccountNames { get; set; }

    #endregion
}
