/*
 * Renders the Allegro category-mapping panel on the admin category edit page, with one row per
 * active Allegro account. InvokeAsync first checks the widget zone, the model, the permission and
 * the account list. It then reads each account's direct mapping for the category and the mapping
 * inherited from another category. It adds each account's display name and the current customer's
 * flag for hiding the block, and passes everything to the plugin's own view.
 */
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Catalog;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Microsoft.AspNetCore.Mvc;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Components;

/// <summary>
/// View component rendering the category panel (mapping) in category edit form.
/// </summary>
public class AllegroCategoryPanelViewComponent : NopViewComponent
{
    protected readonly ICategoryService _categoryService;
    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IWorkContext _workContext;
    protected readonly AllegroAccountService _accountService;
    protected readonly AllegroListingService _listingService;

    public AllegroCategoryPanelViewComponent(
        ICategoryService categoryService,
        IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IWorkContext workContext,
        AllegroAccountService accountService,
        AllegroListingService listingService)
    {
        _categoryService = categoryService;
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _workContext = workContext;
        _accountService = accountService;
        _listingService = listingService;
    }

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // Any other widget zone, data that is not a CategoryModel, or an unsaved category (Id 0)
        // yields empty content, so the panel only appears when editing an existing category.
        if (!widgetZone.Equals(AdminWidgetZones.CategoryDetailsBlock) || additionalData is not CategoryModel categoryModel || categoryModel.Id == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(AllegroPermissionProvider.ManageAllegro))
            return Content(string.Empty);

        var category = await _categoryService.GetCategoryByIdAsync(categoryModel.Id);
        // Inactive accounts are filtered in memory after loading, so they get no row and are never
        // queried for mappings.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();
        // If the category no longer exists or no account is active, nothing is rendered rather
        // than an empty panel.
        if (category is null || !accounts.Any())
            return Content(string.Empty);

        var model = new CategoryPanelModel
        {
            CategoryId = category.Id,
            CategoryName = category.Name
        };

        foreach (var account in accounts)
        {
            // The maps are keyed by store category id; a missing key leaves map null, so both
            // Allegro fields of the row stay null.
            var maps = await _listingService.GetCategoryMapsAsync(account.Id);
            var map = maps.TryGetValue(category.Id, out var found) ? found : null;
            var inherited = await _listingService.GetInheritedCategoryAsync(account, category.Id);
            // The second lookup only supplies the name of the source category; if that category is
            // gone, InheritedFrom stays null while the inherited Allegro id and name remain.
            var inheritedCategory = inherited is null ? null : await _categoryService.GetCategoryByIdAsync(inherited.CategoryId);

            model.Accounts.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = category.Id,
                CategoryName = category.Name,
                Name = category.Name,
                AllegroCategoryId = map?.AllegroCategoryId,
                AllegroCategoryName = map?.AllegroCategoryName,
                InheritedCategoryId = inherited?.AllegroCategoryId,
                InheritedCategoryName = inherited?.AllegroCategoryName,
                InheritedFrom = inheritedCategory?.Name
            });
            // The indexer overwrites, so a repeated account id keeps the last name instead of
            // throwing.
            model.AccountNames[account.Id] = AllegroModelFactory.GetAccountDisplayName(account);
        }

        // Flaga ukrycia bloku z kategorii.
        ViewBag.HideCategoryBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), AllegroDefaults.HideCategoryBlock);

        // The full path makes the view load from the plugin's folder instead of the default view
        // component locations.
        return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/CategoryPanel.cshtml", model);
    }
}
