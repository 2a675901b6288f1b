// Example host: the admin home page (the menu tree) and the system warnings page.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// Renders the home view with no model.
/// </summary>
public class HomeController : BaseAdminController
{
    public IActionResult Index()
    {
        return View();
    }
}

/// <summary>
/// Builds the host's system warnings and lets event handlers add their own.
/// </summary>
public class CommonController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IStoreService _storeService;

    public CommonController(IEventPublisher eventPublisher, IStoreService storeService)
    {
        _eventPublisher = eventPublisher;
        _storeService = storeService;
    }

    public async Task<IActionResult> Warnings()
    {
        var warnings = new List<SystemWarningModel>();

        // Only the first store is considered. None gives a Fail warning; otherwise a Pass warning
        // shows its URL.
        var store = (await _storeService.GetAllStoresAsync()).FirstOrDefault();
        warnings.Add(store is null
            ? new SystemWarningModel { Level = SystemWarningLevel.Fail, Text = "No store is set up." }
            : new SystemWarningModel { Level = SystemWarningLevel.Pass, Text = $"Store URL: {store.Url}" });

        // Handlers receive the list inside the event object. The view shows the event's
        // SystemWarnings, so a handler that assigns a new list still has its list displayed.
        var systemWarningCreatedEvent = new SystemWarningCreatedEvent { SystemWarnings = warnings };
        await _eventPublisher.PublishAsync(systemWarningCreatedEvent);

        return View(systemWarningCreatedEvent.SystemWarnings);
    }
}
