/*
 * Renders an Allegro panel on the admin product edit page. It takes the product id from the widget
 * data and returns empty content unless the zone is the product details block, the user may manage
 * Allegro, the product exists and is not deleted, and at least one account is active. It then
 * builds one section per active account, holding that account's listings, category mapping and
 * ineligibility reason. A product-wide log count and the admin's saved collapse flag are also
 * included.
 */
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Factories;
using MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Models;
using MelveVo.Plugin.Marketplace.Allegro.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Security;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Marketplace.Allegro.Areas.Admin.Components;

/// <summary>
/// View component rendering the Allegro panel in the product edit form
/// </summary>
public class AllegroProductPanelViewComponent : NopViewComponent
{
    #region Fields

    protected readonly IGenericAttributeService _genericAttributeService;
    protected readonly IPermissionService _permissionService;
    protected readonly IProductService _productService;
    protected readonly IWorkContext _workContext;
    protected readonly AllegroAccountService _accountService;
    protected readonly AllegroListingService _listingService;
    protected readonly AllegroLogService _logService;
    protected readonly AllegroManager _allegroManager;
    protected readonly AllegroModelFactory _modelFactory;

    #endregion

    #region Ctor

    public AllegroProductPanelViewComponent(IGenericAttributeService genericAttributeService,
        IPermissionService permissionService,
        IProductService productService,
        IWorkContext workContext,
        AllegroAccountService accountService,
        AllegroListingService listingService,
        AllegroLogService logService,
        AllegroManager allegroManager,
        AllegroModelFactory modelFactory)
    {
        _genericAttributeService = genericAttributeService;
        _permissionService = permissionService;
        _productService = productService;
        _workContext = workContext;
        _accountService = accountService;
        _listingService = listingService;
        _logService = logService;
        _allegroManager = allegroManager;
        _modelFactory = modelFactory;
    }

    #endregion

    #region Methods

    public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
    {
        // The widget data can be the page's entity model or a plain int. Anything else gives 0,
        // which the next check treats as "no product".
        var productId = additionalData switch
        {
            BaseNopEntityModel entityModel => entityModel.Id,
            int id => id,
            _ => 0
        };

        if (!widgetZone.Equals(AdminWidgetZones.ProductDetailsBlock) || productId == 0)
            return Content(string.Empty);

        if (!await _permissionService.AuthorizeAsync(AllegroPermissionProvider.ManageAllegro))
            return Content(string.Empty);

        var product = await _productService.GetProductByIdAsync(productId);
        // Only active accounts get a section. When none are active, the whole panel is suppressed,
        // even though the product exists.
        var accounts = (await _accountService.GetAllAccountsAsync(false)).Where(account => account.Active).ToList();
        if (product is null || product.Deleted || !accounts.Any())
            return Content(string.Empty);

        // A page size of 1 keeps the query small; only TotalCount is used.
        var model = new ProductPanelModel
        {
            ProductId = product.Id,
            ProductName = product.Name,
            LogCount = (await _logService.SearchLogAsync(productId: product.Id, pageIndex: 0, pageSize: 1)).TotalCount
        };

        foreach (var account in accounts)
        {
            // Three lookups run per account: the product's listings, the account's category maps,
            // and the effective category for this product. The cost therefore grows with the
            // number of active accounts.
            var listings = await _listingService.GetListingsByProductAsync(product.Id, account.Id);
            var maps = await _listingService.GetCategoryMapsAsync(account.Id);
            var mappedCategoryId = await _listingService.GetEffectiveCategoryAsync(account, product.Id, null);

            // CategoryOverride is taken from the first listing that has a non-empty override.
            // MappedCategoryName is the name of the first map whose Allegro category equals the
            // effective category, or null when no map matches.
            var accountModel = new ProductPanelAccountModel
            {
                AccountId = account.Id,
                AccountName = AllegroModelFactory.GetAccountDisplayName(account),
                IsConnected = AllegroAccountService.IsConnected(account),
                CategoryOverride = listings.FirstOrDefault(listing => !string.IsNullOrEmpty(listing.CategoryOverride))?.CategoryOverride,
                MappedCategoryId = mappedCategoryId,
                MappedCategoryName = maps.Values.FirstOrDefault(map => map.AllegroCategoryId == mappedCategoryId)?.AllegroCategoryName,
                IneligibilityReason = await _allegroManager.GetIneligibilityReasonAsync(account, product)
            };

            // The factory turns each listing into its row model, using the product and account as
            // context.
            foreach (var listing in listings)
                accountModel.Listings.Add(await _modelFactory.PrepareListingModelAsync(listing, product, account));

            model.Accounts.Add(accountModel);
        }

        // The collapse state is read per admin customer, as on the order panel.
        ViewBag.HideProductBlock = await _genericAttributeService.GetAttributeAsync<bool>(await _workContext.GetCurrentCustomerAsync(), AllegroDefaults.HideProductBlock);

        return View("~/Plugins/MelveVo.Plugin.Marketplace.Allegro/Areas/Admin/Views/ProductPanel.cshtml", model);
    }

    #endregion
}
