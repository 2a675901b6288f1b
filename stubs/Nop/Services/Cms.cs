// Stands in for nopCommerce's Nop.Services.Cms.IWidgetPlugin.
using Nop.Services.Plugins;

namespace Nop.Services.Cms;

/// <summary>
/// A plugin that renders view components in widget zones
/// </summary>
public partial interface IWidgetPlugin : IPlugin
{
    Task<IList<string>> GetWidgetZonesAsync();

    /// <summary>
    /// Gets the type of the view component to render in the widget zone (null for none)
    /// </summary>
    Type GetWidgetViewComponent(string widgetZone);

    bool HideInWidgetList { get; }
}
