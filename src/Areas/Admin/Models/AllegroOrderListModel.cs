using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents an order list model
/// </summary>
public record AllegroOrderListModel : BasePagedListModel<AllegroOrderModel>;
