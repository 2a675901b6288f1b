/*
 * Holds one row of the category mapping grid for an account: a store category, the Allegro
 * category mapped to it, and an inherited Allegro category with its source, each as Id and name.
 */
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents a category mapping model
/// </summary>
public record CategoryMapModel : BaseNopModel
{
    #region Properties

    public int AccountId { get; set; }

    public int CategoryId { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.CategoryMap.Category")]
    public string CategoryName { get; set; }

    public string Name { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.CategoryMap.AllegroCategory")]
    public string AllegroCategoryId { get; set; }

    /// <summary>
    /// Unlike AllegroCategoryId, this name has no NopResourceDisplayName attribute, so it gets no
    /// localized label.
    /// </summary>
    public string AllegroCategoryName { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.CategoryMap.InheritedCategory")]
    public string InheritedCategoryId { get; set; }

    public string InheritedCategoryName { get; set; }
    public string InheritedFrom { get; set; }

    #endregion
}
