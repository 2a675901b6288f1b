// Example host: first-start installation - host tables and required rows (stand-in), the host's own locale
// resources, the seed catalogue of seed.json, and the plug-in installed through the plugin service.
using LinqToDB;
using LinqToDB.Async;
using MelveVo.Plugin.Marketplace.Allegro;
using Newtonsoft.Json;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Plugins;

namespace Example.Infrastructure;

/// <summary>
/// Runs the first-start steps in order: required data, host locale resources, the seed catalogue
/// and the plug-in install. On a repeat run the resources are updated, while the seed and the
/// install are skipped once products exist and the plug-in is installed.
/// </summary>
public static class HostInstaller
{
    /// <summary>
    /// Resources of the host itself (the plug-in reads them but does not own them)
    /// </summary>
    private static readonly Dictionary<string, string> HostResources = new()
    {
        ["Admin.Common.Added"] = "The new item has been added successfully.",
        ["Admin.Common.AddNew"] = "Add new",
        ["Admin.Common.All"] = "All",
        ["Admin.Common.AreYouSure"] = "Are you sure?",
        ["Admin.Common.Delete"] = "Delete",
        ["Admin.Common.Deleted"] = "The item has been deleted successfully.",
        ["Admin.Common.NoData"] = "No data",
        ["Admin.Common.None"] = "None",
        ["Admin.Common.Save"] = "Save",
        ["Admin.Common.SaveContinue"] = "Save and Continue Edit",
        ["Admin.Common.Search"] = "Search",
        ["Admin.Common.Select"] = "Select",
        ["Admin.Common.StoreDoesNotExist"] = "The store does not exist.",
        ["Admin.Common.Updated"] = "The item has been updated successfully.",
        ["Admin.Plugins.Saved"] = "The plugin settings have been saved."
    };

    /// <summary>
    /// The shape of seed.json as read by Json.NET. Lists missing from the file stay empty through
    /// their initialisers.
    /// </summary>
    private class SeedData
    {
        public List<SeedCategory> Categories { get; set; } = new();
        public List<SeedProduct> Products { get; set; } = new();
    }

    private class SeedCategory
    {
        public string Name { get; set; }
        /// <summary>
        /// Names a category that appears earlier in the list, matched ignoring case. An unknown
        /// parent, or one listed later, gives top level.
        /// </summary>
        public string Parent { get; set; }
    }

    private class SeedProduct
    {
        public string Name { get; set; }
        public string ShortDescription { get; set; }
        public string FullDescription { get; set; }
        public string Sku { get; set; }
        public string Gtin { get; set; }
        public string ManufacturerPartNumber { get; set; }
        /// <summary>
        /// Each product with a manufacturer gets its own new manufacturer row; rows are not shared
        /// by name.
        /// </summary>
        public string Manufacturer { get; set; }
        public decimal Price { get; set; }
        public int Stock { get; set; }
        public decimal Weight { get; set; }
        public List<string> Categories { get; set; } = new();
        /// <summary>
        /// The paths are stored only as VirtualPath, and no file content is read.
        /// </summary>
        public List<string> Pictures { get; set; } = new();
    }

    public static async Task InstallAsync(IServiceProvider serviceProvider, IConfiguration configuration, string contentRoot)
    {
        // The default URL applies when the configuration has no Store:Url.
        var storeUrl = configuration["Store:Url"] ?? "http://127.0.0.1:5080/";
        await NopDataInstaller.InstallRequiredDataAsync(serviceProvider, storeUrl);

        // The scope supplies the services used below and is disposed at the end of the method.
        using var scope = serviceProvider.CreateScope();
        var services = scope.ServiceProvider;

        await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(HostResources);

        var productRepository = services.GetRequiredService<IRepository<Product>>();
        // Seeding runs only when the products table has no rows at all, flagged-deleted ones
        // included.
        if (!await productRepository.Table.AnyAsync())
            await SeedCatalogAsync(services, Path.Combine(contentRoot, "seed.json"));

        var pluginService = services.GetRequiredService<IPluginService>();
        var descriptor = await pluginService.GetPluginDescriptorBySystemNameAsync<IPlugin>(AllegroDefaults.SystemName);
        // Install is skipped when the plug-in is already installed or no descriptor is found.
        if (descriptor is { Installed: false })
            await pluginService.InstallPluginAsync(AllegroDefaults.SystemName);
    }

    private static async Task SeedCatalogAsync(IServiceProvider services, string path)
    {
        // A missing seed file skips seeding without a message.
        if (!File.Exists(path))
            return;

        var seed = JsonConvert.DeserializeObject<SeedData>(await File.ReadAllTextAsync(path));
        var categoryRepository = services.GetRequiredService<IRepository<Category>>();
        var productRepository = services.GetRequiredService<IRepository<Product>>();
        var productCategoryRepository = services.GetRequiredService<IRepository<ProductCategory>>();
        var pictureRepository = services.GetRequiredService<IRepository<Picture>>();
        var productPictureRepository = services.GetRequiredService<IRepository<ProductPicture>>();
        var manufacturerRepository = services.GetRequiredService<IRepository<Manufacturer>>();
        var productManufacturerRepository = services.GetRequiredService<IRepository<ProductManufacturer>>();

        // Names are matched ignoring case. A duplicate name inserts a second row and then replaces
        // the earlier entry, so later references point to the last one.
        var categories = new Dictionary<string, Category>(StringComparer.InvariantCultureIgnoreCase);
        var order = 0;
        foreach (var item in seed.Categories)
        {
            var category = new Category
            {
                Name = item.Name,
                ParentCategoryId = item.Parent != null && categories.TryGetValue(item.Parent, out var parent) ? parent.Id : 0,
                Published = true,
                DisplayOrder = ++order
            };
            // The category is inserted before it is stored in the dictionary, so a later child
            // reads an assigned parent Id.
            await categoryRepository.InsertAsync(category);
            categories[item.Name] = category;
        }

        foreach (var item in seed.Products)
        {
            var product = new Product
            {
                ProductType = ProductType.SimpleProduct,
                VisibleIndividually = true,
                Name = item.Name,
                ShortDescription = item.ShortDescription,
                FullDescription = item.FullDescription,
                Sku = item.Sku,
                Gtin = item.Gtin,
                ManufacturerPartNumber = item.ManufacturerPartNumber,
                Price = item.Price,
                StockQuantity = item.Stock,
                Weight = item.Weight,
                ManageInventoryMethod = ManageInventoryMethod.ManageStock,
                IsShipEnabled = true,
                OrderMinimumQuantity = 1,
                OrderMaximumQuantity = 10000,
                Published = true,
                CreatedOnUtc = DateTime.UtcNow,
                UpdatedOnUtc = DateTime.UtcNow
            };
            await productRepository.InsertAsync(product);

            // A null or empty manufacturer name adds no manufacturer.
            if (!string.IsNullOrEmpty(item.Manufacturer))
            {
                var manufacturer = new Manufacturer { Name = item.Manufacturer, Published = true };
                await manufacturerRepository.InsertAsync(manufacturer);
                await productManufacturerRepository.InsertAsync(new ProductManufacturer { ProductId = product.Id, ManufacturerId = manufacturer.Id });
            }

            var displayOrder = 0;
            // Unknown category names are skipped, and DisplayOrder counts only the matches: for
            // ["A","X","B"] with X unknown, A gets 1 and B gets 2.
            foreach (var name in item.Categories.Where(categories.ContainsKey))
                await productCategoryRepository.InsertAsync(new ProductCategory { ProductId = product.Id, CategoryId = categories[name].Id, DisplayOrder = ++displayOrder });

            displayOrder = 0;
            foreach (var file in item.Pictures)
            {
                var picture = new Picture
                {
                    MimeType = file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg",
                    SeoFilename = Path.GetFileNameWithoutExtension(file),
                    VirtualPath = file
                };
                await pictureRepository.InsertAsync(picture);
                await productPictureRepository.InsertAsync(new ProductPicture { ProductId = product.Id, PictureId = picture.Id, DisplayOrder = ++displayOrder });
            }
        }
    }
}
