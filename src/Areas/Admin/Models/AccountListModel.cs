using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents an Allegro account list model
/// </summary>
public record AccountListModel : BasePagedListModel<AccountModel>
{
}
