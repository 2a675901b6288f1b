/*
 * Lets an administrator link each store category to a marketplace category for a chosen account,
 * through a grid page and several JSON endpoints. List renders the page, MapList builds the grid
 * rows, and Save stores one mapping after checking it against the remote category tree. Suggest
 * and Children feed the category picker by searching or browsing that tree. Every action requires
 * the plugin management permission, and each POST action first resolves the account by id and
 * returns a JSON failure if it is missing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using MelveVo.Plugin.Marketplace.Allegro.Api;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Nop.Services.Catalog;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework.Models.Extensions;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Controllers;

/// <summary>
///     Represents the controller for mapping nopCommerce categories to Allegro categories
/// </summary>
public class AllegroCategoryMapController : BaseAdminController
{
    protected readonly AllegroAccountService _accountService;
    protected readonly AllegroListingService _listingService;
    protected readonly AllegroManager _allegroManager;
    protected readonly AllegroModelFactory _modelFactory;
    protected readonly ICategoryService _categoryService;
    protected readonly ILocalizationService _localizationService;

    public AllegroCategoryMapController(ICategoryService categoryService,
        ILocalizationService localizationService,
        AllegroAccountService accountService,
        AllegroListingService listingService,
        AllegroManager allegroManager,
        AllegroModelFactory modelFactory)
    {
        _categoryService = categoryService;
        _localizationService = localizationService;
        _accountService = accountService;
        _listingService = listingService;
        _allegroManager = allegroManager;
        _modelFactory = modelFactory;
    }

    [CheckPermission("Configuration.ManagePlugins")]
    public async Task<IActionResult> List(int accountId = 0)
    {
        var model = new CategoryMapSearchModel();
        model.SetGridPageSize();
        // PrepareAccountsAsync fills the dropdown, and the id it returns, not the raw query value,
        // becomes the selected account for the grid.
        model.AccountId = await _modelFactory.PrepareAccountsAsync(model.AvailableAccounts, accountId);

        return View(AllegroDefaults.CategoryMapViewPath, model);
    }

    [HttpPost]
    [CheckPermission("Configuration.ManagePlugins")]
    public async Task<IActionResult> MapList(CategoryMapSearchModel searchModel)
    {
        var account = await _accountService.GetAccountByIdAsync(searchModel.AccountId);
        // An unknown account yields an empty grid rather than an error, so the page simply shows
        // no rows.
        if (account is null)
        {
            return Json(new CategoryMapListModel().PrepareToGrid(searchModel, new List<CategoryMapModel>().ToPagedList(searchModel), () => new List<CategoryMapModel>()));
        }

        // Hidden categories are included so they can be mapped too, and the same list is reused
        // for breadcrumbs and parent-name lookups.
        var categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);
        // Lets an inherited mapping's source category be named without another service call.
        var categoriesById = categories.ToDictionary(category => category.Id);
        var maps = await _listingService.GetCategoryMapsAsync(account.Id);
        var rows = new List<CategoryMapModel>();

        foreach (var category in categories)
        {
            // Maps are keyed by store category id, so a missing key means the category has no
            // mapping of its own.
            var map = maps.TryGetValue(category.Id, out var existing) ? existing : null;
            // The filter checks only the category's own mapping, so a category covered only by an
            // inherited mapping is hidden when MappedOnly is set.
            if (searchModel.MappedOnly && map is null)
            {
                continue;
            }

            // The name filter matches anywhere in the full path, trimmed and case-insensitive, so
            // searching "shoes" keeps "Men --> Shoes --> Boots".
            var breadcrumb = await _categoryService.GetFormattedBreadCrumbAsync(category, categories, " --> ");
            if (!string.IsNullOrWhiteSpace(searchModel.SearchCategoryName) &&
                !breadcrumb.Contains(searchModel.SearchCategoryName.Trim(), StringComparison.InvariantCultureIgnoreCase))
            {
                continue;
            }

            // Called once per remaining row; InheritedFrom gets a name only when the source
            // category is in the loaded list.
            var inherited = await _listingService.GetInheritedCategoryAsync(account, category.Id);
            rows.Add(new CategoryMapModel
            {
                AccountId = account.Id,
                CategoryId = category.Id,
                CategoryName = breadcrumb,
                Name = category.Name,
                AllegroCategoryId = map?.AllegroCategoryId,
                AllegroCategoryName = map?.AllegroCategoryName,
                InheritedCategoryId = inherited?.AllegroCategoryId,
                InheritedCategoryName = inherited?.AllegroCategoryName,
                InheritedFrom = inherited is not null && categoriesById.TryGetValue(inherited.CategoryId, out var parentCategory) ? parentCategory.Name : null
            });
        }

        // Filtering and sorting happen in memory before paging, and sorting by breadcrumb places
        // "Men --> Shoes" directly after "Men", keeping children under their parents.
        var page = rows
            .OrderBy(row => row.CategoryName, StringComparer.InvariantCultureIgnoreCase)
            .ToList()
            .ToPagedList(searchModel);

        // The paged rows serve both as the page and as the data the grid renders.
        var model = new CategoryMapListModel().PrepareToGrid(searchModel, page, () => page);
        return Json(model);
    }

    [HttpPost]
    [CheckPermission("Configuration.ManagePlugins")]
    public async Task<IActionResult> Save(int accountId, int categoryId, string allegroCategoryId, string allegroCategoryName)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        var category = await _categoryService.GetCategoryByIdAsync(categoryId);
        // A missing category returns the same account-not-found message as a missing account.
        if (account is null || category is null)
        {
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.AccountNotFound") });
        }

        // A blank marketplace id skips the remote check entirely and is passed to the save as
        // given.
        if (!string.IsNullOrWhiteSpace(allegroCategoryId))
        {
            // A null category means the lookup failed, and the manager's error text is returned to
            // the caller unchanged.
            var (allegroCategory, error) = await _allegroManager.GetCategoryAsync(account, allegroCategoryId);
            if (allegroCategory is null)
            {
                return Json(new { success = false, message = error });
            }

            // Only leaf categories are accepted; a parent category is rejected even if it exists.
            if (!allegroCategory.Leaf)
            {
                return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.CategoryNotLeaf") });
            }

            // A name typed by the user is kept; otherwise the name reported by the marketplace is
            // stored.
            allegroCategoryName = string.IsNullOrWhiteSpace(allegroCategoryName) ? allegroCategory.Name : allegroCategoryName;
        }

        await _listingService.SaveCategoryMapAsync(account.Id, category.Id, allegroCategoryId, allegroCategoryName);
        var successMessage = await _localizationService.GetResourceAsync("MelveVo.Allegro.CategoryMapSaved");

        return Json(new { success = true, message = successMessage });
    }

    [HttpPost]
    [CheckPermission("Configuration.ManagePlugins")]
    public async Task<IActionResult> Suggest(int accountId, string name)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
        {
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.AccountNotFound") });
        }

        // Any error text takes precedence over the result list, so the list is used only when the
        // error is empty.
        var (categories, error) = await _allegroManager.SearchCategoriesAsync(name, account);
        if (!string.IsNullOrEmpty(error))
        {
            return Json(new { success = false, message = error });
        }

        // An empty search still reports success, with a no-results message, so the picker can show
        // it as information rather than as a failure.
        if (!categories.Any())
        {
            var noResult = await _localizationService.GetResourceAsync("MelveVo.Allegro.Common.NoResultsFound");
            return Json(new { success = true, message = noResult, categories = categories });
        }

        return Json(new { success = true, categories = categories.Select(category => new { id = category.Id, name = category.Name }) });
    }

    [HttpPost]
    [CheckPermission("Configuration.ManagePlugins")]
    public async Task<IActionResult> Children(int accountId, string parentId)
    {
        var account = await _accountService.GetAccountByIdAsync(accountId);
        if (account is null)
        {
            return Json(new { success = false, message = await _localizationService.GetResourceAsync("MelveVo.Allegro.AccountNotFound") });
        }

        // parentId is passed on as received, so its meaning for the top level is decided by the
        // manager.
        var (categories, error) = await _allegroManager.GetCategoriesAsync(account, parentId);
        if (!string.IsNullOrEmpty(error))
        {
            return Json(new { success = false, message = error });
        }

        // The leaf flag tells the picker whether a node can be selected or must be opened further,
        // which matches the leaf check in Save.
        return Json(new { success = true, categories = categories.Select(category => new { id = category.Id, name = category.Name, leaf = category.Leaf }) });
    }
}
