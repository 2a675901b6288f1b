using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

/// <summary>
/// Represents an Allegro account search model
/// </summary>
public record AccountSearchModel : BaseSearchModel
{
}
