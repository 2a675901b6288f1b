// Example host: builds the admin menu, publishes AdminMenuCreatedEvent so plug-ins add their items, and renders it.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace Example.Areas.Admin.Components;

/// <summary>
/// Builds a fresh menu tree on every invocation, lets event handlers add to it, then prunes it for
/// the current user before rendering, so nothing is kept between requests.
/// </summary>
public class AdminMenuViewComponent : ViewComponent
{
    private readonly IEventPublisher _eventPublisher;
    private readonly IPermissionService _permissionService;

    public AdminMenuViewComponent(IEventPublisher eventPublisher, IPermissionService permissionService)
    {
        _eventPublisher = eventPublisher;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Every item starts Visible, and its children become a new list; with no children, params
    /// gives an empty array, so ChildNodes is an empty list rather than null.
    /// </summary>
    private static AdminMenuItem Item(string systemName, string title, string url = null, params AdminMenuItem[] children)
    {
        return new AdminMenuItem { SystemName = systemName, Title = title, Url = url, Visible = true, ChildNodes = children.ToList() };
    }

    /// <summary>
    /// Builds the host's menu tree and lets the consumers of AdminMenuCreatedEvent add to it
    /// </summary>
    public static async Task<AdminMenuItem> BuildMenuAsync(IEventPublisher eventPublisher)
    {
        // Nodes with a null Url are group headings that only hold children.
        var root = Item("Home", "Home", "Admin",
            Item("Dashboard", "Dashboard", "Admin"),
            Item("Catalog", "Catalog", null,
                Item("Products", "Products", "Admin/Product/List"),
                Item("Categories", "Categories", "Admin/Category/List")),
            Item("Sales", "Sales", null,
                Item("Orders", "Orders", "Admin/Order/List")),
            Item("Configuration", "Configuration", null,
                Item("Local plugins", "Local plugins", "Admin/Plugin/List")),
            Item("System", "System", null,
                Item("Warnings", "Warnings", "Admin/Common/Warnings"),
                Item("Schedule tasks", "Schedule tasks", "Admin/ScheduleTask/List")));

        // The event is published only after the whole host tree exists, so handlers can attach
        // items under any node. Because root is passed by reference, their changes are in the tree
        // that is returned.
        await eventPublisher.PublishAsync(new AdminMenuCreatedEvent(root));

        return root;
    }

    /// <summary>
    /// Recursively replaces each node's children with those that are Visible and pass every name in
    /// PermissionNames; a null list means no permission is needed. A hidden or denied node is
    /// dropped with its whole subtree, which is then never walked. Every permission is still
    /// queried after one fails: with ["A","B"] and A denied, allowed becomes false but B is checked
    /// too.
    /// </summary>
    private async Task FilterAsync(AdminMenuItem item)
    {
        var visible = new List<AdminMenuItem>();
        foreach (var child in item.ChildNodes.Where(child => child.Visible))
        {
            var allowed = true;
            foreach (var permission in child.PermissionNames ?? new List<string>())
                allowed &= await _permissionService.AuthorizeAsync(permission);
            if (!allowed)
                continue;

            await FilterAsync(child);
            visible.Add(child);
        }

        // Only descendants are filtered, and the root node itself always stays.
        item.ChildNodes = visible;
    }

    public async Task<IViewComponentResult> InvokeAsync()
    {
        var root = await BuildMenuAsync(_eventPublisher);
        // Filtering must follow BuildMenuAsync so that items added by event handlers are filtered
        // too.
        await FilterAsync(root);

        return View("~/Areas/Admin/Views/Shared/Components/AdminMenu/Default.cshtml", root);
    }
}
