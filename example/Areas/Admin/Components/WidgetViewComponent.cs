// Example host: renders a widget zone - the view components that the installed widget plug-ins give for the zone.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Cms;
using Nop.Services.Plugins;

namespace Example.Areas.Admin.Components;

/// <summary>
/// Collects the view component types that installed widget plug-ins give for one zone, and passes
/// them to the view with the zone and additional data in ViewData.
/// </summary>
public class WidgetViewComponent : ViewComponent
{
    private readonly PluginRegistry _pluginRegistry;
    private readonly IPluginService _pluginService;

    public WidgetViewComponent(PluginRegistry pluginRegistry, IPluginService pluginService)
    {
        _pluginRegistry = pluginRegistry;
        _pluginService = pluginService;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData = null)
    {
        var components = new List<Type>();
        // Candidates come from the registry keys in their order. Each key is looked up as a widget
        // plug-in, and a null descriptor or one not installed is skipped.
        foreach (var systemName in _pluginRegistry.Plugins.Keys)
        {
            var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IWidgetPlugin>(systemName);
            if (descriptor is not { Installed: true })
                continue;

            // The instance is resolved from the request's services. A null instance, or a plug-in
            // whose zones do not include this zone, is skipped.
            var plugin = descriptor.Instance<IWidgetPlugin>(HttpContext.RequestServices);
            if (plugin is null || !(await plugin.GetWidgetZonesAsync()).Contains(widgetZone))
                continue;

            var component = plugin.GetWidgetViewComponent(widgetZone);
            // A plug-in that lists the zone but returns no component adds nothing.
            if (component is not null)
                components.Add(component);
        }

        ViewData["widgetZone"] = widgetZone;
        ViewData["additionalData"] = additionalData;

        return View("~/Areas/Admin/Views/Shared/Components/Widget/Default.cshtml", components);
    }
}
