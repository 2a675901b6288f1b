/*
 * Scheduled job that, when the plugin is installed, runs three manager jobs in order: order
 * import, personal-data cleanup and deletion of old log records. Each step has its own try/catch
 * and logs its failure to the store log with its own message, so a failure in one step does not
 * stop the later ones.
 */
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Nop.Services.Logging;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;

namespace MelveVo.Plugin.Marketplace.Allegro.Services;

/// <summary>
/// Schedule tasks implementations
/// </summary>
public class ImportOrdersTask : IScheduleTask
{
    #region Fields

    protected readonly ILogger _logger;
    protected readonly IPluginService _pluginService;
    protected readonly AllegroManager _allegroManager;

    #endregion

    #region Ctor

    public ImportOrdersTask(ILogger logger,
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
        // A missing descriptor gives null, and null != true, so both an unknown and an uninstalled
        // plugin make the task return without doing any work.
        if (plugin?.Installed != true)
            return;

        try
        {
            await _allegroManager.ImportOrdersAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(AllegroDefaults.SystemName + ": Error during order import - " + exception.Message, exception);
        }

        try
        {
            // Runs even when the import above threw, because that exception has already been
            // caught and logged.
            await _allegroManager.DeletePersonalDataAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(AllegroDefaults.SystemName + ": Error during personal data cleanup - " + exception.Message, exception);
        }

        try
        {
            // Last step, and it is reached whatever the outcome of the two steps above.
            await _allegroManager.DeleteOldLogRecordsAsync();
        }
        catch (Exception exception)
        {
            await _logger.ErrorAsync(AllegroDefaults.SystemName + ": Error during log cleanup - " + exception.Message, exception);
        }
    }

    #endregion
}
