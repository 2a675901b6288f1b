// Stands in for nopCommerce's Nop.Services.Plugins (plugin contract, base class, descriptors and plugin service).
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace Nop.Services.Plugins;

public partial interface IPlugin
{
    /// <summary>
    /// Gets the URL of the plugin's configuration page
    /// </summary>
    string GetConfigurationPageUrl();

    PluginDescriptor PluginDescriptor { get; set; }

    Task InstallAsync();

    Task UninstallAsync();
}

public abstract partial class BasePlugin : IPlugin
{
    public virtual string GetConfigurationPageUrl()
    {
        return null;
    }

    public virtual PluginDescriptor PluginDescriptor { get; set; }

    public virtual Task InstallAsync()
    {
        return Task.CompletedTask;
    }

    public virtual Task UninstallAsync()
    {
        return Task.CompletedTask;
    }
}

/// <summary>
/// A plugin known to the host (registered with AddNopPlugin) and whether it is installed
/// </summary>
public partial class PluginDescriptor
{
    public string SystemName { get; set; }

    public string FriendlyName { get; set; }

    public Type PluginType { get; set; }

    public bool Installed { get; set; }

    /// <summary>
    /// Gets the plugin instance from the service provider
    /// </summary>
    public virtual TPlugin Instance<TPlugin>(IServiceProvider serviceProvider) where TPlugin : class, IPlugin
    {
        var plugin = serviceProvider.GetService(PluginType) as TPlugin;
        if (plugin != null)
            plugin.PluginDescriptor = this;

        return plugin;
    }
}

/// <summary>
/// Plugins registered by the host (system name -> plugin type)
/// </summary>
public partial class PluginRegistry
{
    public Dictionary<string, (Type PluginType, string FriendlyName)> Plugins { get; } = new(StringComparer.InvariantCultureIgnoreCase);
}

public partial interface IPluginService
{
    /// <summary>
    /// Gets the descriptor of a registered plugin (null when no such plugin is registered or it is not a TPlugin);
    /// Installed is read from the stored flag
    /// </summary>
    Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin;

    /// <summary>
    /// Calls the plugin's InstallAsync and stores the installed flag
    /// </summary>
    Task InstallPluginAsync(string systemName);

    /// <summary>
    /// Calls the plugin's UninstallAsync and clears the installed flag
    /// </summary>
    Task UninstallPluginAsync(string systemName);
}

public partial class PluginService : IPluginService
{
    protected readonly PluginRegistry _pluginRegistry;
    protected readonly IServiceProvider _serviceProvider;
    protected readonly ISettingService _settingService;

    public PluginService(PluginRegistry pluginRegistry, IServiceProvider serviceProvider, ISettingService settingService)
    {
        _pluginRegistry = pluginRegistry;
        _serviceProvider = serviceProvider;
        _settingService = settingService;
    }

    protected static string GetInstalledKey(string systemName)
    {
        return $"nop.plugins.{systemName}.installed";
    }

    public virtual async Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName) where TPlugin : class, IPlugin
    {
        if (string.IsNullOrEmpty(systemName) || !_pluginRegistry.Plugins.TryGetValue(systemName, out var plugin) ||
            !typeof(TPlugin).IsAssignableFrom(plugin.PluginType))
            return null;

        return new PluginDescriptor
        {
            SystemName = systemName,
            FriendlyName = plugin.FriendlyName ?? systemName,
            PluginType = plugin.PluginType,
            Installed = await _settingService.GetSettingByKeyAsync(GetInstalledKey(systemName), false)
        };
    }

    public virtual async Task InstallPluginAsync(string systemName)
    {
        var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName)
            ?? throw new ArgumentException($"Plugin {systemName} is not registered", nameof(systemName));
        if (descriptor.Installed)
            return;

        var plugin = descriptor.Instance<IPlugin>(_serviceProvider)
            ?? throw new InvalidOperationException($"Plugin {systemName} cannot be resolved");
        await plugin.InstallAsync();

        await _settingService.SetSettingAsync(GetInstalledKey(systemName), true);
    }

    public virtual async Task UninstallPluginAsync(string systemName)
    {
        var descriptor = await GetPluginDescriptorBySystemNameAsync<IPlugin>(systemName)
            ?? throw new ArgumentException($"Plugin {systemName} is not registered", nameof(systemName));
        if (!descriptor.Installed)
            return;

        var plugin = descriptor.Instance<IPlugin>(_serviceProvider)
            ?? throw new InvalidOperationException($"Plugin {systemName} cannot be resolved");
        await plugin.UninstallAsync();

        await _settingService.SetSettingAsync(GetInstalledKey(systemName), false);
    }
}
