namespace MelveVo.Plugin.Marketplace.Allegro;

/// <summary>
/// Represents the plugin names used in logs and system warnings
/// </summary>
public static class PluginLog
{
    /// <summary>
    /// Gets the plugin system name
    /// </summary>
    public static string SystemName => "MelveVo.Plugin.Marketplace.Allegro";

    /// <summary>
    /// Gets the prefix shared by the vendor's plugin system names
    /// </summary>
    public static string SystemNamePrefix => "MelveVo.Plugin.";
}
