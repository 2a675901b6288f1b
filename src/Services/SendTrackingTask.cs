/*
 * Scheduled job that asks the manager to send tracking data when the plugin is installed. Any
 * exception is written to the store log with a tracking-specific message instead of escaping to
 * the scheduler.
 */
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Schedule tasks implementations
/// </summary>
public class SendTrackingTask : IScheduleTask
{
    #region Fields

    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly AllegroManager _allegroManager;

    #endregion

    #region Ctor

    public SendTrackingTask(ILogger logger,
        IPluginService pluginService,
        AllegroManager allegroManager)
    {
        _logger = logger;
        _pluginService = pluginService;
        _allegroManager = allegroManager;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Executes the service
    /// </summary>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task ExecuteAsync()
    {
        var plugin = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(AllegroDefaults.SystemName);
        // The null-conditional check makes a missing descriptor and an uninstalled plugin both end
        // the run quietly.
        if (plugin?.Installed != true)
            return;

        try
        {
            // The task contains no loop or retry, so each run makes this one call.
            await _allegroManager.SendTrackingAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(AllegroDefaults.SystemName + ": Error during tracking synchronization - " + exception.Message, exception);
        }
    }

    #endregion
}
