using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Components;
using MelveVo.Plugin.Marketplace.Allegro.Data;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Infrastructure;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Infrastructure;
using Nop.Data.Migrations;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Allegro;

/// <summary>
/// Represents the Allegro marketplace plugin: install, uninstall, admin widgets and the licence check
/// </summary>
public class AllegroMarketplacePlugin : BasePlugin, IWidgetPlugin
{
    #region Fields

    protected readonly IConfiguration _configuration;
    protected readonly IHttpClientFactory _httpClientFactory;
    protected readonly ILocalizationService _localizationService;
    protected readonly IMigrationManager _migrationManager;
    protected readonly IPermissionService _permissionService;
    protected readonly IScheduleTaskService _scheduleTaskService;
    protected readonly ISettingService _settingService;
    protected readonly IStoreService _storeService;

    protected LicenseStatus? _licenseStatus;
    protected string _licenseServerMessage;

    #endregion

    #region Ctor

    public AllegroMarketplacePlugin(IConfiguration configuration,
        IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        IMigrationManager migrationManager,
        IPermissionService permissionService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IStoreService storeService)
    {
        _configuration = configuration;
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _migrationManager = migrationManager;
        _permissionService = permissionService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _storeService = storeService;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// The plugin's schedule tasks (system name, type, period in seconds)
    /// </summary>
    protected static (string SystemName, string Type, int Seconds)[] ScheduleTasks =>
    [
        AllegroDefaults.ImportOrdersTask,
        AllegroDefaults.SendTrackingTask,
        AllegroDefaults.UploadListingsTask,
        AllegroDefaults.SyncPriceQuantityTask
    ];

    /// <summary>
    /// Gets the URL of the first store (the address the licence is bound to when the settings name none)
    /// </summary>
    protected virtual async Task<string> GetStoreUrlAsync()
    {
        var store = (await _storeService.GetAllStoresAsync()).FirstOrDefault();

        return store?.Url;
    }

    /// <summary>
    /// Asks the licence server about the serial number; returns the server's status (null when the server
    /// could not be asked or gave no status) and its message
    /// </summary>
    protected virtual async Task<(LicenseStatus? Status, string Message)> CheckSerialNumberAsync(string serialNumber, string storeUrl)
    {
        var serverUrl = _configuration["Allegro:LicenseServerUrl"];
        if (string.IsNullOrWhiteSpace(serverUrl))
            return (null, "No licence server is configured");

        try
        {
            var client = _httpClientFactory.CreateClient();
            client.Timeout = TimeSpan.FromSeconds(15);

            using var response = await client.PostAsJsonAsync(serverUrl.TrimEnd('/') + "/api/license/check",
                new { serialNumber, storeUrl });

            var answer = await response.Content.ReadFromJsonAsync<LicenseCheckAnswer>();
            if (answer is null || !Enum.TryParse<LicenseStatus>(answer.Status, true, out var status) ||
                !Enum.IsDefined(status))
                return (null, $"The licence server answered {(int)response.StatusCode}");

            // only a successful answer can register the plugin
            if (status == LicenseStatus.Registered && !response.IsSuccessStatusCode)
                status = LicenseStatus.BadProof;

            return (status, answer.Message);
        }
        catch (Exception exception)
        {
            return (null, exception.Message);
        }
    }

    /// <summary>
    /// Formats a UTC date for the licence messages
    /// </summary>
    protected static string FormatDate(DateTime? dateUtc)
    {
        return dateUtc?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status: a serial number is checked against the licence server; without one (or when
    /// the server refuses it) the plugin runs in the trial set at install, which is TrialExpired once it ends
    /// </summary>
    public virtual async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        if (_licenseStatus.HasValue)
            return _licenseStatus.Value;

        var settings = await _settingService.LoadSettingAsync<AllegroMarketplaceSettings>();
        var inTrial = settings.TrialPeriodEndUtc.HasValue && DateTime.UtcNow < settings.TrialPeriodEndUtc.Value;

        LicenseStatus status;
        if (string.IsNullOrWhiteSpace(settings.SerialNumber))
            status = inTrial ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired;
        else
        {
            var storeUrl = string.IsNullOrWhiteSpace(settings.StoreUrl) ? await GetStoreUrlAsync() : settings.StoreUrl;
            var (serverStatus, message) = await CheckSerialNumberAsync(settings.SerialNumber.Trim(), storeUrl);
            _licenseServerMessage = message;

            if (serverStatus == LicenseStatus.Registered)
                status = LicenseStatus.Registered;
            else if (serverStatus == LicenseStatus.Expired)
                status = LicenseStatus.Expired;
            else if (!inTrial)
                status = LicenseStatus.TrialExpired;
            else if (serverStatus is null || serverStatus == LicenseStatus.Unregistered)
                status = LicenseStatus.ContactToSupport;
            else
                status = serverStatus.Value;
        }

        _licenseStatus = status;

        return status;
    }

    /// <summary>
    /// Gets the licence message shown as a system warning and by blocked operations; null when registered
    /// </summary>
    public virtual async Task<string> GetMessageAboutLicenceAsync()
    {
        var status = await GetLicenseStatusAsync();
        var settings = await _settingService.LoadSettingAsync<AllegroMarketplaceSettings>();
        var trialEnd = FormatDate(settings.TrialPeriodEndUtc);
        var serverMessage = string.IsNullOrWhiteSpace(_licenseServerMessage)
            ? string.Empty
            : $" ({WebUtility.HtmlEncode(_licenseServerMessage)})";
        var serialRefused = string.IsNullOrWhiteSpace(settings.SerialNumber)
            ? string.Empty
            : $"The serial number was not accepted{serverMessage}. ";

        return status switch
        {
            LicenseStatus.Registered => null,
            LicenseStatus.Unregistered => $"Trial period until {trialEnd}.",
            LicenseStatus.TrialExpired => trialEnd is null
                ? $"{serialRefused}No trial period is set: enter a valid serial number."
                : $"{serialRefused}Trial period ended on {trialEnd}: enter a valid serial number.",
            LicenseStatus.Expired => $"The licence has expired{serverMessage}.",
            LicenseStatus.ContactToSupport => $"The licence server could not check the serial number{serverMessage}; contact support. Trial period until {trialEnd}.",
            _ => $"{serialRefused}Trial period until {trialEnd}."
        };
    }

    /// <summary>
    /// Gets the end of the trial period (yyyy-MM-dd), or null when none is set
    /// </summary>
    public virtual async Task<string> GetTrialPeriodEndAsync()
    {
        var settings = await _settingService.LoadSettingAsync<AllegroMarketplaceSettings>();

        return FormatDate(settings.TrialPeriodEndUtc);
    }

    /// <summary>
    /// Gets a configuration page URL
    /// </summary>
    public override string GetConfigurationPageUrl()
    {
        return EngineContext.Current.Resolve<LinkGenerator>()?.GetPathByRouteValues(AllegroDefaults.ConfigurationRouteName, null)
            ?? "/Admin/Allegro/Configuration";
    }

    /// <summary>
    /// Gets widget zones where this widget should be rendered
    /// </summary>
    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.CategoryDetailsBlock,
            AdminWidgetZones.ProductDetailsBlock,
            AdminWidgetZones.OrderDetailsBlock
        });
    }

    /// <summary>
    /// Gets a type of a view component for displaying widget
    /// </summary>
    /// <param name="widgetZone">Name of the widget zone</param>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        if (widgetZone == AdminWidgetZones.CategoryDetailsBlock)
            return typeof(AllegroCategoryPanelViewComponent);

        if (widgetZone == AdminWidgetZones.ProductDetailsBlock)
            return typeof(AllegroProductPanelViewComponent);

        if (widgetZone == AdminWidgetZones.OrderDetailsBlock)
            return typeof(AllegroOrderPanelViewComponent);

        return null;
    }

    /// <summary>
    /// Gets a value indicating whether to hide this plugin on the widget list page in the admin area
    /// </summary>
    public bool HideInWidgetList => true;

    /// <summary>
    /// Setting key of the trial period end, kept after uninstall
    /// </summary>
    protected const string TrialPeriodEndKey = "MelveVoAllegro.TrialPeriodEndUtc";

    /// <summary>
    /// Install the plugin
    /// </summary>
    public override async Task InstallAsync()
    {
        _migrationManager.ApplyUpMigration(new SchemaMigration());

        //the trial is set once: its end stays recorded when the plugin is uninstalled, so a reinstall does not renew it
        var trialPeriodEndUtc = await _settingService.GetSettingByKeyAsync<DateTime?>(TrialPeriodEndKey) ?? DateTime.UtcNow.AddDays(30);
        await _settingService.SetSettingAsync(TrialPeriodEndKey, trialPeriodEndUtc);

        var storeUrl = await GetStoreUrlAsync();
        await _settingService.SaveSettingAsync(new AllegroMarketplaceSettings
        {
            showDebugInfo = false,
            StoreUrl = storeUrl,
            TrialPeriodEndUtc = trialPeriodEndUtc,
            ProductMatchMode = ProductMatchMode.EanOnly,
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            PiiRetentionDays = 90,
            MaxAttempts = 5,
            ListingsPerRun = 100,
            PriceQuantityPerRun = 500
        });

        await _localizationService.AddOrUpdateLocaleResourceAsync(AllegroLocaleResources.GetResources());

        foreach (var (systemName, type, seconds) in ScheduleTasks)
        {
            if (await _scheduleTaskService.GetTaskByTypeAsync(type) is not null)
                continue;

            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = systemName,
                Type = type,
                Seconds = seconds,
                Enabled = true,
                StopOnError = false,
                LastEnabledUtc = DateTime.UtcNow
            });
        }

        await _permissionService.InsertPermissionAsync(AllegroPermissionProvider.ManageAllegro,
            AllegroPermissionProvider.ManageAllegroName, AllegroPermissionProvider.ManageAllegroCategory);

        await base.InstallAsync();
    }

    /// <summary>
    /// Uninstall the plugin
    /// </summary>
    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<AllegroMarketplaceSettings>();

        foreach (var prefix in AllegroLocaleResources.Prefixes)
            await _localizationService.DeleteLocaleResourcesAsync(prefix);

        foreach (var (_, type, _) in ScheduleTasks)
        {
            var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
            if (task is not null)
                await _scheduleTaskService.DeleteTaskAsync(task);
        }

        await _permissionService.DeletePermissionAsync(AllegroPermissionProvider.ManageAllegro);

        _migrationManager.ApplyDownMigration(new SchemaMigration());

        await base.UninstallAsync();
    }

    #endregion

    #region Nested classes

    /// <summary>
    /// Answer of the licence server
    /// </summary>
    protected class LicenseCheckAnswer
    {
        public string Status { get; set; }

        public string Message { get; set; }
    }

    #endregion
}
