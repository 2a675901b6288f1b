using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents a category mapping list model
/// </summary>
public record CategoryMapListModel : BasePagedListModel<CategoryMapModel>
{
}
