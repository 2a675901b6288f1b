/*
 * Holds the filters for searching listings in the admin: an account, a status, free text and a
 * category. Each selectable filter is paired with the list of dropdown options to show, and
 * BaseSearchModel adds the paging fields.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

public partial record ListingSearchModel : BaseSearchModel
{
    /// <summary>
    /// The option lists start empty rather than null, so a view can enumerate them before anything
    /// fills them.
    /// </summary>
    public ListingSearchModel()
    {
        AvailableAccounts = new List<SelectListItem>();
        AvailableStatuses = new List<SelectListItem>();
        AvailableCategories = new List<SelectListItem>();
    }

    /// <summary>
    /// The selected ids are plain ints, so a filter left unselected binds as 0.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Search.Account")]
    public int AccountId { get; set; }

    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Search.Status")]
    public int StatusId { get; set; }

    public IList<SelectListItem> AvailableStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Search.SearchText")]
    public string SearchText { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Listing.Search.Category")]
    public int CategoryId { get; set; }

    public IList<SelectListItem> AvailableCategories { get; set; }
}
