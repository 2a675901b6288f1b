// Stands in for nopCommerce's admin base controller (Nop.Web.Areas.Admin.Controllers) and view component base
// (Nop.Web.Framework.Components).
using Microsoft.AspNetCore.Mvc;
using Nop.Web.Framework;

namespace Nop.Web.Areas.Admin.Controllers
{
    /// <summary>
    /// Base controller of the admin area
    /// </summary>
    [Area(AreaNames.ADMIN)]
    public abstract partial class BaseAdminController : Controller
    {
    }
}

namespace Nop.Web.Framework.Components
{
    /// <summary>
    /// Base view component
    /// </summary>
    public abstract partial class NopViewComponent : ViewComponent
    {
    }
}

namespace Nop.Web.Framework
{
    public static partial class AreaNames
    {
        public const string ADMIN = "Admin";
    }
}
