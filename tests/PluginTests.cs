using LinqToDB.Async;
using MelveVo.Plugin.Marketplace.Allegro.Data;
using MelveVo.Plugin.Marketplace.Allegro.Infrastructure;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Security;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Models.Common;
using Xunit;

namespace MelveVo.Plugin.Marketplace.Allegro.Tests;

/// <summary>
/// Install and uninstall on a fresh database
/// </summary>
public class PluginInstallTests : IClassFixture<TestHost>
{
    protected readonly TestHost _host;

    public PluginInstallTests(TestHost host)
    {
        _host = host;
    }

    private async Task<(int Tables, bool Settings, int Resources, int Tasks, bool Permission)> ReadInstalledAsync()
    {
        string[] tableNames = [SchemaMigration.AccountTableName, SchemaMigration.CategoryMapTableName, SchemaMigration.ListingTableName,
            SchemaMigration.OrderTableName, SchemaMigration.OrderItemTableName, SchemaMigration.LogTableName];
        await using var connection = new SqliteConnection($"Data Source={_host.DbPath}");
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        var tables = new List<string>();
        await using (var reader = await command.ExecuteReaderAsync())
            while (await reader.ReadAsync())
                tables.Add(reader.GetString(0));

        var localizationService = _host.Get<ILocalizationService>();
        var resources = 0;
        foreach (var key in AllegroLocaleResources.GetResources().Keys)
            resources += await localizationService.GetResourceAsync(key) != key ? 1 : 0;

        //the tasks' type names resolve to the task classes
        var tasks = 0;
        foreach (var (_, type, _) in new[] { AllegroDefaults.ImportOrdersTask, AllegroDefaults.SendTrackingTask, AllegroDefaults.UploadListingsTask, AllegroDefaults.SyncPriceQuantityTask })
        {
            var task = await _host.Get<IScheduleTaskService>().GetTaskByTypeAsync(type);
            tasks += task != null && typeof(IScheduleTask).IsAssignableFrom(typeof(AllegroMarketplacePlugin).Assembly.GetType(task.Type)) ? 1 : 0;
        }

        return (tableNames.Count(tables.Contains),
            await _host.Get<ISettingService>().GetSettingByKeyAsync<string>("allegromarketplacesettings.trialperiodendutc") != null,
            resources,
            tasks,
            await _host.Get<IRepository<PermissionRecord>>().Table.AnyAsync(record => record.SystemName == AllegroPermissionProvider.ManageAllegro));
    }

    [Fact]
    public async Task InstallThenUninstall_AddsAndRemovesTablesSettingsResourcesTasksPermission()
    {
        Assert.Equal((6, true, AllegroLocaleResources.GetResources().Count, 4, true), await ReadInstalledAsync());

        await _host.Get<IPluginService>().UninstallPluginAsync(AllegroDefaults.SystemName);

        Assert.Equal((0, false, 0, 0, false), await ReadInstalledAsync());
        Assert.False((await _host.Get<IPluginService>().GetPluginDescriptorBySystemNameAsync<IPlugin>(AllegroDefaults.SystemName)).Installed);
    }
}

/// <summary>
/// The licence (trial, trial expired, serial number refused by the stand-in)
/// </summary>
public class LicenseTests : IClassFixture<TestHost>
{
    protected readonly TestHost _host;

    public LicenseTests(TestHost host)
    {
        _host = host;
    }

    private async Task SetLicenceAsync(string serialNumber, int trialDaysLeft)
    {
        var settingService = _host.Get<ISettingService>();
        var settings = await settingService.LoadSettingAsync<AllegroMarketplaceSettings>();
        settings.SerialNumber = serialNumber;
        settings.TrialPeriodEndUtc = DateTime.UtcNow.AddDays(trialDaysLeft);
        await settingService.SaveSettingAsync(settings);
    }

    [Fact]
    public async Task WithinTrial_TaskRuns()
    {
        await SetLicenceAsync(null, 10);

        Assert.Equal(LicenseStatus.Unregistered, await _host.Get<AllegroMarketplacePlugin>().GetLicenseStatusAsync());
        Assert.Empty((await _host.Get<AllegroManager>().UploadListingsAsync(null, true)).Errors);
    }

    [Fact]
    public async Task PastTrial_TaskBlocked_WarningShown()
    {
        await SetLicenceAsync(null, -1);
        var message = await _host.Get<AllegroMarketplacePlugin>().GetMessageAboutLicenceAsync();

        var result = await _host.Get<AllegroManager>().UploadListingsAsync(null, true);
        var warnings = new SystemWarningCreatedEvent();
        await _host.Get<IEventPublisher>().PublishAsync(warnings);

        Assert.StartsWith("Trial period ended on", message);
        Assert.Equal([message], result.Errors);
        Assert.Contains(warnings.SystemWarnings, warning => warning.Text.EndsWith(message));
    }

    [Theory]
    [InlineData(10, LicenseStatus.BadSerialNumber)]
    [InlineData(-1, LicenseStatus.TrialExpired)]
    public async Task SerialNumber_IsRefusedByTheServer(int trialDaysLeft, LicenseStatus expected)
    {
        await SetLicenceAsync("SN-0001-TEST", trialDaysLeft);
        var plugin = _host.Get<AllegroMarketplacePlugin>();

        Assert.Equal(expected, await plugin.GetLicenseStatusAsync());
        Assert.Contains("The serial number was not accepted (Serial number refused)", await plugin.GetMessageAboutLicenceAsync());
    }
}
