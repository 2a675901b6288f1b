using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;

public partial record ListingListModel : BasePagedListModel<ListingModel>;
