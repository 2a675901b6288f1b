// Example host: the plainest product and category admin pages (list, create, edit with the widget zone, delete).
using Example.Areas.Admin.Models;
using LinqToDB;
using LinqToDB.Async;
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Domain.Catalog;
using Nop.Core.Events;
using Nop.Data;
using Nop.Services.Catalog;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Catalog;

namespace Example.Areas.Admin.Controllers;

/// <summary>
/// Product pages working directly on repositories. Category links are rewritten as a whole on each
/// save, and delete only flags the row.
/// </summary>
public class ProductController : BaseAdminController
{
    private readonly ICategoryService _categoryService;
    private readonly IEventPublisher _eventPublisher;
    private readonly INotificationService _notificationService;
    private readonly IPictureService _pictureService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;

    public ProductController(ICategoryService categoryService,
        IEventPublisher eventPublisher,
        INotificationService notificationService,
        IPictureService pictureService,
        IRepository<Product> productRepository,
        IRepository<ProductCategory> productCategoryRepository)
    {
        _categoryService = categoryService;
        _eventPublisher = eventPublisher;
        _notificationService = notificationService;
        _pictureService = pictureService;
        _productRepository = productRepository;
        _productCategoryRepository = productCategoryRepository;
    }

    /// <summary>
    /// Fills what the form needs but the post does not carry: all categories, hidden ones included,
    /// and for a saved product (Id &gt; 0) its picture URLs. It runs on every render, including the
    /// redisplay after a validation error.
    /// </summary>
    private async Task PrepareAsync(ProductModel model)
    {
        model.AvailableCategories = await _categoryService.GetAllCategoriesAsync(showHidden: true);
        if (model.Id > 0)
        {
            foreach (var picture in await _pictureService.GetPicturesByProductIdAsync(model.Id))
                model.PictureUrls.Add(await _pictureService.GetPictureUrlAsync(picture.Id));
        }
    }

    /// <summary>
    /// Deletes every mapping of the product, then inserts one row per distinct id in the given
    /// order, with DisplayOrder from 1. For [5,3,5], 5 gets order 1 and 3 gets order 2; a null list
    /// leaves the product with no categories.
    /// </summary>
    private async Task SaveCategoriesAsync(int productId, IList<int> categoryIds)
    {
        await _productCategoryRepository.DeleteAsync(mapping => mapping.ProductId == productId);
        var order = 0;
        foreach (var categoryId in (categoryIds ?? new List<int>()).Distinct())
            await _productCategoryRepository.InsertAsync(new ProductCategory { ProductId = productId, CategoryId = categoryId, DisplayOrder = ++order });
    }

    /// <summary>
    /// Copies only the user-editable fields and stamps UpdatedOnUtc. It never touches Deleted,
    /// CreatedOnUtc or the fixed settings chosen at creation.
    /// </summary>
    private static void Fill(Product product, ProductModel model)
    {
        product.Name = model.Name;
        product.ShortDescription = model.ShortDescription;
        product.FullDescription = model.FullDescription;
        product.Sku = model.Sku;
        product.Gtin = model.Gtin;
        product.ManufacturerPartNumber = model.ManufacturerPartNumber;
        product.Price = model.Price;
        product.StockQuantity = model.StockQuantity;
        product.Weight = model.Weight;
        product.Published = model.Published;
        product.UpdatedOnUtc = DateTime.UtcNow;
    }

    public async Task<IActionResult> List()
    {
        // Flagged-deleted products are left out, and the rest are listed by ascending Id as
        // entities.
        var products = await _productRepository.Table.Where(product => !product.Deleted).OrderBy(product => product.Id).ToListAsync();

        return View(products);
    }

    public async Task<IActionResult> Create()
    {
        var model = new ProductModel();
        await PrepareAsync(model);

        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> Create(ProductModel model)
    {
        // Name is the only field checked here; binding errors already in ModelState also block
        // saving.
        if (string.IsNullOrWhiteSpace(model.Name))
            ModelState.AddModelError(nameof(model.Name), "Name is required.");
        if (!ModelState.IsValid)
        {
            await PrepareAsync(model);
            return View(model);
        }

        // Defaults for a new product: a simple product, visible individually, stock-managed,
        // shippable, with an order quantity of 1 to 10000. Fill then sets the user's fields.
        var product = new Product
        {
            ProductType = ProductType.SimpleProduct,
            VisibleIndividually = true,
            ManageInventoryMethod = ManageInventoryMethod.ManageStock,
            IsShipEnabled = true,
            OrderMinimumQuantity = 1,
            OrderMaximumQuantity = 10000,
            CreatedOnUtc = DateTime.UtcNow
        };
        Fill(product, model);
        // The insert must precede SaveCategoriesAsync, because the mappings use product.Id, which
        // the code reads after the insert.
        await _productRepository.InsertAsync(product);
        await SaveCategoriesAsync(product.Id, model.CategoryIds);

        _notificationService.SuccessNotification("The new product has been added.");

        // Redirects to the new product's edit page, so a reload does not post the form again.
        return RedirectToAction(nameof(Edit), new { id = product.Id });
    }

    public async Task<IActionResult> Edit(int id)
    {
        var product = await _productRepository.GetByIdAsync(id);
        if (product is null || product.Deleted)
            return RedirectToAction(nameof(List));

        // CategoryIds are read straight from the mapping table in database order.
        var model = new ProductModel
        {
            Id = product.Id,
            Name = product.Name,
            ShortDescription = product.ShortDescription,
            FullDescription = product.FullDescription,
            Sku = product.Sku,
            Gtin = product.Gtin,
            ManufacturerPartNumber = product.ManufacturerPartNumber,
            Price = product.Price,
            StockQuantity = product.StockQuantity,
            Weight = product.Weight,
            Published = product.Published,
            CategoryIds = await _productCategoryRepository.Table.Where(mapping => mapping.ProductId == id).Select(mapping => mapping.CategoryId).ToListAsync()
        };
        await PrepareAsync(model);

        return View(model);
    }

    [HttpPost]
    public async Task<IActionResult> Edit(ProductModel model)
    {
        // The product is reloaded by the posted Id. A missing or deleted product goes back to the
        // list before validation, so no error is shown.
        var product = await _productRepository.GetByIdAsync(model.Id);
        if (product is null || product.Deleted)
            return RedirectToAction(nameof(List));

        if (string.IsNullOrWhiteSpace(model.Name))
            ModelState.AddModelError(nameof(model.Name), "Name is required.");
        if (!ModelState.IsValid)
        {
            await PrepareAsync(model);
            return View(model);
        }

        Fill(product, model);
        await _productRepository.UpdateAsync(product);
        await SaveCategoriesAsync(product.Id, model.CategoryIds);

        _notificationService.SuccessNotification("The product has been updated.");

        return RedirectToAction(nameof(Edit), new { id = product.Id });
    }

    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        var product = await _productRepository.GetByIdAsync(id);
        if (product is not null && !product.Deleted)
        {
            //products are marked as deleted, as the shop does, and the deletion is announced
            product.Deleted = true;
            product.UpdatedOnUtc = DateTime.UtcNow;
            await _productRepository.UpdateAsync(product);
            // The event follows the update, so handlers see Deleted already true; category
            // mappings and pictures stay in place.
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<Product>(product));

            _notificationService.SuccessNotification("The product has been deleted.");
        }

        return RedirectToAction(nameof(List));
    }
}

/// <summary>
/// Category pages that bind plain form fields instead of a model, read through ICategoryService and
/// write through the repository.
/// </summary>
public class CategoryController : BaseAdminController
{
    private readonly ICategoryService _categoryService;
    private readonly IEventPublisher _eventPublisher;
    private readonly INotificationService _notificationService;
    private readonly IRepository<Category> _categoryRepository;

    public CategoryController(ICategoryService categoryService,
        IEventPublisher eventPublisher,
        INotificationService notificationService,
        IRepository<Category> categoryRepository)
    {
        _categoryService = categoryService;
        _eventPublisher = eventPublisher;
        _notificationService = notificationService;
        _categoryRepository = categoryRepository;
    }

    public async Task<IActionResult> List()
    {
        var categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);
        var model = new List<(Category Category, string Path)>();
        // Each breadcrumb is built against the list already loaded. Rows are then sorted by that
        // text, so a child, whose path begins with its parent's, sorts after the parent.
        foreach (var category in categories)
            model.Add((category, await _categoryService.GetFormattedBreadCrumbAsync(category, categories)));

        return View(model.OrderBy(item => item.Path).ToList());
    }

    public async Task<IActionResult> Create()
    {
        // Feeds the parent choice, hidden categories included.
        ViewBag.Categories = await _categoryService.GetAllCategoriesAsync(showHidden: true);

        return View(new Category { Published = true });
    }

    [HttpPost]
    public async Task<IActionResult> Create(string name, int parentCategoryId, bool published)
    {
        // A blank name gives an error notification and a redirect, so the other posted values are
        // not kept.
        if (string.IsNullOrWhiteSpace(name))
        {
            _notificationService.ErrorNotification("Name is required.");
            return RedirectToAction(nameof(Create));
        }

        // The posted parent id is stored as given; 0 means top level, as in the seed.
        var category = new Category { Name = name.Trim(), ParentCategoryId = parentCategoryId, Published = published };
        await _categoryRepository.InsertAsync(category);
        _notificationService.SuccessNotification("The new category has been added.");

        return RedirectToAction(nameof(Edit), new { id = category.Id });
    }

    public async Task<IActionResult> Edit(int id)
    {
        var category = await _categoryService.GetCategoryByIdAsync(id);
        if (category is null || category.Deleted)
            return RedirectToAction(nameof(List));

        // The category itself is removed from the parent choices.
        ViewBag.Categories = (await _categoryService.GetAllCategoriesAsync(showHidden: true)).Where(item => item.Id != id).ToList();
        ViewBag.CategoryModel = new CategoryModel { Id = category.Id, Name = category.Name };

        return View(category);
    }

    [HttpPost]
    public async Task<IActionResult> Edit(int id, string name, int parentCategoryId, bool published)
    {
        var category = await _categoryService.GetCategoryByIdAsync(id);
        if (category is null || category.Deleted)
            return RedirectToAction(nameof(List));

        // A blank name keeps the old name instead of failing.
        if (!string.IsNullOrWhiteSpace(name))
            category.Name = name.Trim();
        // A parent equal to the category's own id is ignored: category 7 posting parent 7 keeps
        // its previous parent.
        category.ParentCategoryId = parentCategoryId == id ? category.ParentCategoryId : parentCategoryId;
        category.Published = published;
        await _categoryRepository.UpdateAsync(category);
        _notificationService.SuccessNotification("The category has been updated.");

        return RedirectToAction(nameof(Edit), new { id });
    }

    [HttpPost]
    public async Task<IActionResult> Delete(int id)
    {
        var category = await _categoryService.GetCategoryByIdAsync(id);
        if (category is not null && !category.Deleted)
        {
            // The category is only flagged, and the event is published after the update so
            // handlers see the flag.
            category.Deleted = true;
            await _categoryRepository.UpdateAsync(category);
            await _eventPublisher.PublishAsync(new EntityDeletedEvent<Category>(category));
            _notificationService.SuccessNotification("The category has been deleted.");
        }

        return RedirectToAction(nameof(List));
    }
}
