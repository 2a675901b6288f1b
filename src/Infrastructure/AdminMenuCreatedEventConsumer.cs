/*
 * Adds the plugin's admin menu entries each time the admin menu is built. It stops unless a root
 * exists and the current user holds the ManageAllegro permission. It then puts a plugin node with
 * six linked child items under a top-level Company node, creating that node if it is absent.
 * CreateMenuItemAsync builds each child from a resource key suffix, a URL and a system name
 * suffix. An orders shortcut is also placed in the Sales section, right after its Orders entry or
 * else at the end.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Security;
using Nop.Web.Framework.Events;
using Nop.Web.Framework.Menu;

namespace MelveVo.Plugin.Marketplace.Allegro.Infrastructure;

public class AdminMenuCreatedEventConsumer : IConsumer<AdminMenuCreatedEvent>
{
    private readonly ILocalizationService _localizationService;
    private readonly IPermissionService _permissionService;

    public AdminMenuCreatedEventConsumer(ILocalizationService localizationService, IPermissionService permissionService)
    {
        _localizationService = localizationService;
        _permissionService = permissionService;
    }

    /// <summary>
    /// Prefixes both names with the plugin constants. For example, "Log" becomes
    /// AllegroDefaults.SystemName + ".Log", and the title is the localized text of
    /// AllegroDefaults.ResourcePrefix + "Menu.Log".
    /// </summary>
    private async Task<AdminMenuItem> CreateMenuItemAsync(string resourceName, string url, string systemName)
    {
        return new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(AllegroDefaults.ResourcePrefix + resourceName),
            Url = url,
            Visible = true,
            SystemName = AllegroDefaults.SystemName + "." + systemName,
            IconClass = "far fa-dot-circle",
        };
    }

    public async Task HandleEventAsync(AdminMenuCreatedEvent eventMessage)
    {
        if (eventMessage.RootMenuItem is null)
            return;

        // The permission check guards the whole handler, so a user without it gets neither the
        // Company entries nor the Sales shortcut.
        if (!await _permissionService.AuthorizeAsync(AllegroPermissionProvider.ManageAllegro))
            return;

        var rootMenuItem = eventMessage.RootMenuItem;

        //find company node (create if doesn't exist)
        var companyNode = rootMenuItem.ChildNodes.FirstOrDefault(x => x.SystemName == "Company");
        // Only direct children of the root are searched here. A newly created Company node gets a
        // hard-coded, untranslated title.
        if (companyNode is null)
    	{
            companyNode = new AdminMenuItem
            {
                Visible = true,
                SystemName = "Company",
                Title = "Company",
                IconClass = "far fa-user",
            };
            rootMenuItem.ChildNodes.Add(companyNode);
    	}

        // The parent node has no Url, so it only groups the child items added below.
        var pluginMenuItem = new AdminMenuItem
        {
            Title = await _localizationService.GetResourceAsync(AllegroDefaults.ResourcePrefix + "Menu.Allegro"),
            Visible = true,
            SystemName = AllegroDefaults.SystemName,
            IconClass = "far fa-dot-circle",
        };
        
        // Added before the re-sort that follows, so the plugin node takes its alphabetical place
        // by localized title. OrderBy is stable and builds a new list, but that list holds the
        // same item objects.
        companyNode.ChildNodes.Add(pluginMenuItem);

        //sort company node items by title
        companyNode.ChildNodes = companyNode.ChildNodes.OrderBy(p => p.Title).ToList();

        // These children are attached after the sort, which still works because the sorted list
        // holds this same pluginMenuItem object. They keep the insertion order shown.
        pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Menu.Configuration", "Admin/Allegro/Configuration", "Configuration"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Menu.Accounts", "Admin/AllegroAccount/List", "Accounts"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Menu.Listings", "Admin/AllegroListing/List", "Listings"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Menu.Orders", "Admin/AllegroOrder/List", "Orders"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Menu.CategoryMap", "Admin/AllegroCategoryMap/List", "CategoryMap"));
        pluginMenuItem.ChildNodes.Add(await CreateMenuItemAsync("Menu.Log", "Admin/AllegroLog/List", "Log"));

        //add the newly created menu item to the "Sales" menu
        var salesNode = rootMenuItem.GetItemBySystemName("Sales");
        // When there is no Sales node, no shortcut is added; the Company entries are already in
        // place.
        if (salesNode is not null)
        {
            // Unlike the Company children, this item is the only one that lists ManageAllegro in
            // PermissionNames.
            var menuItem = new AdminMenuItem
            {
                Title = await _localizationService.GetResourceAsync(AllegroDefaults.ResourcePrefix + "Allegro.Sales.Orders"),
                Url = "Admin/AllegroOrder/List",
                Visible = true,
                SystemName = AllegroDefaults.SystemName + ".Allegro.Sales.Orders",
                PermissionNames = new List<string> { AllegroPermissionProvider.ManageAllegro },
                IconClass = "far fa-dot-circle",
            };

            // When InsertAfter reports false, the item is appended to the end of the Sales
            // children instead.
            if (!salesNode.InsertAfter("Orders", menuItem))
                salesNode.ChildNodes.Add(menuItem);
        }
    }
}
