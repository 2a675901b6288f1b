/*
 * Maps two fixed admin-area routes: the configuration page goes to
 * AllegroController.Configuration, and the callback path from AllegroDefaults goes to
 * AllegroAccountController.Callback.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Nop.Web.Framework;
using Nop.Web.Framework.Mvc.Routing;

namespace MelveVo.Plugin.Marketplace.Allegro.Infrastructure;

public class RouteProvider : IRouteProvider
{
    public void RegisterRoutes(IEndpointRouteBuilder endpointRouteBuilder)
    {
        // This literal template matches the Url that the admin menu uses for its Configuration
        // entry, so the two must change together.
        endpointRouteBuilder.MapControllerRoute(AllegroDefaults.ConfigurationRouteName, "Admin/Allegro/Configuration",
            new { controller = "Allegro", action = "Configuration", area = AreaNames.ADMIN });

        // Both the route name and the template come from AllegroDefaults, so changing CallbackPath
        // moves this endpoint.
        endpointRouteBuilder.MapControllerRoute(AllegroDefaults.CallbackRouteName, AllegroDefaults.CallbackPath,
            new { controller = "AllegroAccount", action = "Callback", area = AreaNames.ADMIN });
    }

    public int Priority => 0;
}
