namespace MelveVo.Plugin.Marketplace.Allegro;

/// <summary>
/// Represents the plugin permissions
/// </summary>
public static class AllegroPermissionProvider
{
    /// <summary>
    /// System name of the permission to manage the Allegro marketplace integration
    /// </summary>
    public const string ManageAllegro = "ManageMarketplaceAllegro";

    /// <summary>
    /// Display name of the permission
    /// </summary>
    public const string ManageAllegroName = "Admin area. Plugins. Manage Allegro marketplace";

    /// <summary>
    /// Category of the permission
    /// </summary>
    public const string ManageAllegroCategory = "Configuration";
}
