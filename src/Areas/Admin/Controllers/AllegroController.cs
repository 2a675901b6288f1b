/*
 * Serves the plugin's admin configuration page and its AJAX actions. The GET action copies saved
 * settings into the model. The POST action runs binding and FluentValidation, saves the settings
 * and clears the manager cache, then redirects. PrepareModelAsync fills the parts the form does
 * not post back (select lists, licence, account counts, schedule tasks, collapse flags), so it
 * must run before the view is shown on both GET and failed POST. RunTask runs one of four
 * background jobs on demand and returns JSON, and HideBlock stores per-admin collapse flags from a
 * fixed whitelist.
 */
using FluentValidation;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Domain;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Services;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;

/// <summary>
/// Contains the Admin section actions of the plugin configuration
/// </summary>
public class AllegroController : BaseAdminController
{
	#region Fields

	protected readonly IDateTimeHelper _dateTimeHelper;
	protected readonly IGenericAttributeService _genericAttributeService;
	protected readonly ILocalizationService _localizationService;
	protected readonly INotificationService _notificationService;
	protected readonly IScheduleTaskService _scheduleTaskService;
	protected readonly ISettingService _settingService;
	protected readonly IValidator<ConfigurationModel> _configurationValidator;
	protected readonly IWorkContext _workContext;
	protected readonly AllegroAccountService _accountService;
	protected readonly AllegroManager _allegroManager;
	protected readonly AllegroModelFactory _modelFactory;
	protected readonly AllegroMarketplacePlugin _plugin;

	#endregion

	#region Ctor

	public AllegroController(IDateTimeHelper dateTimeHelper,
		IGenericAttributeService genericAttributeService,
		ILocalizationService localizationService,
		INotificationService notificationService,
		IScheduleTaskService scheduleTaskService,
		ISettingService settingService,
		IValidator<ConfigurationModel> configurationValidator,
		IWorkContext workContext,
		AllegroAccountService accountService,
		AllegroManager allegroManager,
		AllegroModelFactory modelFactory,
		AllegroMarketplacePlugin plugin)
	{
		_dateTimeHelper = dateTimeHelper;
		_genericAttributeService = genericAttributeService;
		_localizationService = localizationService;
		_notificationService = notificationService;
		_scheduleTaskService = scheduleTaskService;
		_settingService = settingService;
		_configurationValidator = configurationValidator;
		_workContext = workContext;
		_accountService = accountService;
		_allegroManager = allegroManager;
		_modelFactory = modelFactory;
		_plugin = plugin;
	}

	#endregion

	#region Utilities

	/// <summary>
	/// The schedule tasks shown on the configuration page
	/// </summary>
	protected static (string SystemName, string Type, int Seconds)[] Tasks =>
	[
		AllegroDefaults.ImportOrdersTask,
		AllegroDefaults.SendTrackingTask,
		AllegroDefaults.UploadListingsTask,
		AllegroDefaults.SyncPriceQuantityTask
	];

	/// <summary>
	/// The generic attribute keys of the blocks that can be hidden
	/// </summary>
	protected static string[] HideBlockKeys =>
	[
		AllegroDefaults.HideGeneralBlock, AllegroDefaults.HideTasksBlock, AllegroDefaults.HideLicenseBlock,
		AllegroDefaults.HideListingSearchBlock, AllegroDefaults.HideOrderSearchBlock, AllegroDefaults.HideLogSearchBlock,
		AllegroDefaults.HideProductBlock, AllegroDefaults.HideCategoryBlock, AllegroDefaults.HideOrderBlock
	];

	/// <summary>
	/// Prepares the read-only parts of the configuration model (lists, licence, tasks, hidden blocks)
	/// </summary>
	/// <param name="model">Configuration model</param>
	/// <param name="settings">Plugin settings</param>
	protected async Task PrepareModelAsync(ConfigurationModel model, AllegroMarketplaceSettings settings)
	{
		// Both lists come from the localized enum select-list helper. Because its first argument
		// is false, the enum value passed only identifies the enum type. The items are rebuilt
		// from Text and Value only.
		model.AvailableProductMatchModes = [.. (await ProductMatchMode.EanOnly.ToSelectListAsync(false, null, true))
			.Select(item => new SelectListItem(item.Text, item.Value))];
		model.AvailableLogModes = [.. (await IntegrationLogMode.All.ToSelectListAsync(false, null, true))
			.Select(item => new SelectListItem(item.Text, item.Value))];

		// The licence message goes through ViewBag because the model has no field for it.
		model.LicenseStatus = await _plugin.GetLicenseStatusAsync();
		model.TrialPeriodEnd = await _plugin.GetTrialPeriodEndAsync();
		ViewBag.LicenseMessage = await _plugin.GetMessageAboutLicenceAsync();

		// AccountCount counts all loaded accounts, and ActiveAccountCount only those flagged
		// Active.
		var accounts = await _accountService.GetAllAccountsAsync(false);
		model.AccountCount = accounts.Count;
		model.ActiveAccountCount = accounts.Count(account => account.Active);

		model.ScheduleTasks = new List<ScheduleTaskInfoModel>();
		// Each of the four tasks is looked up by type. A missing task falls back to its default
		// name and interval, with Exists and Enabled false. The interval uses integer division, so
		// 3600 s gives 60 minutes and 90 s gives 1. RunButtonName is the system name that RunTask
		// matches on.
		foreach (var (systemName, type, seconds) in Tasks)
		{
			var task = await _scheduleTaskService.GetTaskByTypeAsync(type);
			model.ScheduleTasks.Add(new ScheduleTaskInfoModel
			{
				Name = task?.Name ?? systemName,
				Exists = task is not null,
				Enabled = task?.Enabled ?? false,
				IntervalMinutes = (task?.Seconds ?? seconds) / 60,
				LastStart = task?.LastStartUtc is null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(task.LastStartUtc.Value, DateTimeKind.Utc),
				LastSuccess = task?.LastSuccessUtc is null ? null : await _dateTimeHelper.ConvertToUserTimeAsync(task.LastSuccessUtc.Value, DateTimeKind.Utc),
				RunButtonName = systemName
			});
		}

		// Only the three collapse flags belonging to this page are read here.
		var customer = await _workContext.GetCurrentCustomerAsync();
		model.HideGeneralBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, AllegroDefaults.HideGeneralBlock);
		model.HideTasksBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, AllegroDefaults.HideTasksBlock);
		model.HideLicenseBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, AllegroDefaults.HideLicenseBlock);
	}

	#endregion

	#region Methods

	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Configuration()
	{
		// Enum settings are stored in the model as int ids so the dropdowns can bind to them.
		var settings = await _allegroManager.LoadSettingsAsync();

		var model = new ConfigurationModel
		{
			showDebugInfo = settings.showDebugInfo,
			SerialNumber = settings.SerialNumber,
			StoreUrl = settings.StoreUrl,
			ProductMatchModeId = (int)settings.ProductMatchMode,
			LogModeId = (int)settings.LogMode,
			LogRetentionDays = settings.LogRetentionDays,
			PiiRetentionDays = settings.PiiRetentionDays,
			MaxAttempts = settings.MaxAttempts,
			ListingsPerRun = settings.ListingsPerRun,
			PriceQuantityPerRun = settings.PriceQuantityPerRun
		};

		await PrepareModelAsync(model, settings);

		return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/Allegro/Configuration.cshtml", model);
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> Configuration(ConfigurationModel model)
	{
		// The validator runs only when model binding succeeded. Its errors are added to
		// ModelState, so the single IsValid check below covers both kinds of failure.
		if (ModelState.IsValid)
		{
			foreach (var error in (await _configurationValidator.ValidateAsync(model)).Errors)
				ModelState.AddModelError(error.PropertyName, error.ErrorMessage);
		}

		var settings = await _allegroManager.LoadSettingsAsync();

		// On failure the posted values are kept, and only the parts not posted back are rebuilt
		// before the form is shown again.
		if (!ModelState.IsValid)
		{
			await PrepareModelAsync(model, settings);

			return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/Allegro/Configuration.cshtml", model);
		}

		settings.showDebugInfo = model.showDebugInfo;
		// Serial number and store URL are trimmed, and a null value stays null.
		settings.SerialNumber = model.SerialNumber?.Trim();
		settings.StoreUrl = model.StoreUrl?.Trim();
		settings.ProductMatchMode = (ProductMatchMode)model.ProductMatchModeId;
		settings.LogMode = (IntegrationLogMode)model.LogModeId;
		settings.LogRetentionDays = model.LogRetentionDays;
		settings.PiiRetentionDays = model.PiiRetentionDays;
		settings.MaxAttempts = model.MaxAttempts;
		settings.ListingsPerRun = model.ListingsPerRun;
		settings.PriceQuantityPerRun = model.PriceQuantityPerRun;

		await _settingService.SaveSettingAsync(settings);
		// Clearing after the save, not before, means a reload of the cache can only pick up the
		// values just saved.
		await _allegroManager.ClearCacheAsync();

		_notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

		// Redirecting after a successful post means a browser refresh reloads the page instead of
		// resubmitting the form.
		return RedirectToAction(nameof(Configuration));
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> RunTask(string systemName)
	{
		AllegroRunResult result;
		string resourceName;

		// The name posted by a task's run button is compared with each task's system name. Each
		// job runs with a null first argument and waitForRun set to true, and picks the resource
		// used to word its result. An unknown name returns success false with the NotFound text.
		if (systemName == AllegroDefaults.ImportOrdersTask.SystemName)
		{
			result = await _allegroManager.ImportOrdersAsync(null, waitForRun: true);
			resourceName = "MelveVo.Allegro.Admin.Orders.ImportResult";
		}
		else if (systemName == AllegroDefaults.SendTrackingTask.SystemName)
		{
			result = await _allegroManager.SendTrackingAsync(null, waitForRun: true);
			resourceName = "MelveVo.Allegro.Admin.Orders.TrackingResult";
		}
		else if (systemName == AllegroDefaults.UploadListingsTask.SystemName)
		{
			result = await _allegroManager.UploadListingsAsync(null, waitForRun: true);
			resourceName = "MelveVo.Allegro.Admin.Listings.UploadResult";
		}
		else if (systemName == AllegroDefaults.SyncPriceQuantityTask.SystemName)
		{
			result = await _allegroManager.SyncPriceQuantityAsync(null, waitForRun: true);
			resourceName = "MelveVo.Allegro.Admin.Listings.SyncResult";
		}
		else
			return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.Admin.Tasks.NotFound") });

		// The factory turns the run result into the message text and the success flag sent back as
		// JSON.
		var (message, success) = await _modelFactory.FormatRunResultAsync(result, resourceName);

		return Json(new { success, message });
	}

	[HttpPost]
	[CheckPermission("Configuration.ManagePlugins")]
	public async Task<IActionResult> HideBlock(string name, bool hide)
	{
		// Only the whitelisted keys can be written, so the posted name cannot create arbitrary
		// generic attributes on the customer.
		if (!HideBlockKeys.Contains(name))
			return Json(new { success = false });

		// The flag is saved on the current admin customer. It is read back by this page's
		// PrepareModelAsync and by the product and order panels.
		await _genericAttributeService.SaveAttributeAsync(await _workContext.GetCurrentCustomerAsync(), name, hide);

		return Json(new { success = true });
	}

	#endregion
}
