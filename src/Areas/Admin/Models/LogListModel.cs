using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models
{
    /// <summary>
    /// Represents a log list model.
    /// </summary>
    public record LogListModel : BasePagedListModel<LogModel>
    {
    }
}
