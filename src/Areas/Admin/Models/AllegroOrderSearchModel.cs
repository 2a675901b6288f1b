/*
 * Carries the filter criteria an admin enters when searching imported Allegro orders: account,
 * import and tracking status, checkout form ID, order ID and a purchase date range. Each filter
 * label comes from a localized resource key. Each status and account filter is a selected integer
 * paired with a list of dropdown choices. Paging settings are inherited from BaseSearchModel.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;

using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents an order search model
/// </summary>
public record AllegroOrderSearchModel : BaseSearchModel
{
    #region Ctor

    /// <summary>
    /// The option lists start empty rather than null, so they can be filled or enumerated without a
    /// null check.
    /// </summary>
    public AllegroOrderSearchModel()
    {
        AvailableAccounts = [];
        AvailableImportStatuses = [];
        AvailableTrackingStatuses = [];
    }

    #endregion

    #region Properties

    /// <summary>
    /// Holds the value of the item chosen from AvailableAccounts; the two statuses below follow the
    /// same pattern.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.Account")]
    public int AccountId { get; set; }
    public IList<SelectListItem> AvailableAccounts { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.ImportStatus")]
    public int ImportStatusId { get; set; }
    public IList<SelectListItem> AvailableImportStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.TrackingStatus")]
    public int TrackingStatusId { get; set; }
    public IList<SelectListItem> AvailableTrackingStatuses { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.CheckoutFormId")]
    public string CheckoutFormId { get; set; }

    /// <summary>
    /// Nullable, with a nullable-integer editor, so an empty box leaves it null rather than zero.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.OrderId")]
    [UIHint("Int32Nullable")]
    public int? OrderId { get; set; }

    /// <summary>
    /// BoughtFrom and BoughtTo bound a purchase date range, and either end may be left null.
    /// </summary>
    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.BoughtFrom")]
    [UIHint("DateNullable")]
    public DateTime? BoughtFrom { get; set; }

    [NopResourceDisplayName("Admin.MelveVo.Plugin.Marketplace.Allegro.Order.Search.BoughtTo")]
    [UIHint("DateNullable")]
    public DateTime? BoughtTo { get; set; }

    #endregion
}
