// Example host: the schedule task page (list, "Run now") and the local plugins page (configure, install, uninstall).
using Example.Areas.Admin.Models;
using Example.Infrastructure;
using MelveVo.Plugin.Marketplace.Allegro;
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// Lists schedule tasks and runs one on demand through ScheduleTaskRunner.
/// </summary>
public class ScheduleTaskController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ScheduleTaskRunner _runner;

    public ScheduleTaskController(INotificationService notificationService,
        IScheduleTaskService scheduleTaskService,
        ScheduleTaskRunner runner)
    {
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _runner = runner;
    }

    public async Task<IActionResult> List()
    {
        // The true argument includes hidden tasks.
        return View(new ScheduleTaskListModel { Tasks = await _scheduleTaskService.GetAllTasksAsync(true) });
    }

    /// <summary>
    /// Runs a task now: POST /Admin/ScheduleTask/RunNow/{id} or POST /Admin/ScheduleTask/RunNow?systemName={name};
    /// answers JSON to a script (Accept: application/json) and redirects back otherwise
    /// </summary>
    [HttpPost]
    public async Task<IActionResult> RunNow(int id, string systemName, string returnUrl)
    {
        // A non-zero id takes precedence. A name is matched exactly against task Name and the
        // first match wins; no match leaves id 0.
        if (id == 0 && !string.IsNullOrEmpty(systemName))
            id = (await _scheduleTaskService.GetAllTasksAsync(true)).FirstOrDefault(task => task.Name == systemName)?.Id ?? 0;

        // The runner's result is read as an error message, with null meaning success.
        var error = id == 0 ? "The task was not found." : await _runner.RunAsync(id);
        // The task is read again after the run only to show its name.
        var task = id == 0 ? null : await _scheduleTaskService.GetTaskByIdAsync(id);
        var message = error ?? $"The task '{task?.Name}' has been run.";

        // The Accept header is tested as a substring, so "text/html, application/json" also gets
        // JSON.
        if (Request.Headers.Accept.ToString().Contains("application/json"))
            return Json(new { success = error is null, message });

        if (error is null)
            _notificationService.SuccessNotification(message);
        else
            _notificationService.ErrorNotification(message);

        // returnUrl is followed only when it is non-empty and local; otherwise the task list is
        // shown.
        return !string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl)
            ? Redirect(returnUrl)
            : RedirectToAction(nameof(List));
    }
}

/// <summary>
/// The plug-in page shows only the plug-in whose system name is AllegroDefaults.SystemName.
/// </summary>
public class PluginController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly IPluginService _pluginService;

    public PluginController(INotificationService notificationService, IPluginService pluginService)
    {
        _notificationService = notificationService;
        _pluginService = pluginService;
    }

    public async Task<IActionResult> List()
    {
        var model = new PluginListModel();
        var descriptor = await _pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(AllegroDefaults.SystemName);
        // A plug-in that is not installed is listed without a configuration URL, and so is an
        // installed one whose instance resolves to null.
        if (descriptor != null)
            model.Plugins.Add((descriptor, descriptor.Installed ? descriptor.Instance<IPlugin>(HttpContext.RequestServices)?.GetConfigurationPageUrl() : null));

        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> Install(string systemName)
    {
        // The posted system name goes straight to the plugin service. The success message is shown
        // once the call returns.
        await _pluginService.InstallPluginAsync(systemName);
        _notificationService.SuccessNotification($"The plugin {systemName} has been installed.");

        return RedirectToAction(nameof(List));
    }

    [HttpPost]
    public async Task<IActionResult> Uninstall(string systemName)
    {
        await _pluginService.UninstallPluginAsync(systemName);
        _notificationService.SuccessNotification($"The plugin {systemName} has been uninstalled.");

        return RedirectToAction(nameof(List));
    }
}
