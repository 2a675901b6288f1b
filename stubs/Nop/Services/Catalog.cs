// Stands in for nopCommerce's Nop.Services.Catalog (product, attribute, category, manufacturer and
// specification attribute services).
using System.Net;
using System.Xml.Linq;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace Nop.Services.Catalog;

#region Products

public partial interface IProductService
{
    Task<Product> GetProductByIdAsync(int productId);

    Task<IList<Product>> GetProductsByIdsAsync(int[] productIds);

    /// <summary>
    /// Gets a product (not deleted) by SKU
    /// </summary>
    Task<Product> GetProductBySkuAsync(string sku);

    Task InsertProductAsync(Product product);

    Task UpdateProductAsync(Product product);

    /// <summary>
    /// Gets the stock quantity of the product
    /// </summary>
    Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true, int warehouseId = 0);

    /// <summary>
    /// Changes the stock of the product (or of its attribute combination when managed by attributes)
    /// </summary>
    Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
}

public partial class ProductService : IProductService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttributeCombination> _combinationRepository;

    public ProductService(IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> combinationRepository)
    {
        _productRepository = productRepository;
        _combinationRepository = combinationRepository;
    }

    public virtual async Task<Product> GetProductByIdAsync(int productId)
    {
        return await _productRepository.GetByIdAsync(productId);
    }

    public virtual async Task<IList<Product>> GetProductsByIdsAsync(int[] productIds)
    {
        if (productIds == null || productIds.Length == 0)
            return new List<Product>();

        var products = await _productRepository.Table.Where(product => productIds.Contains(product.Id)).ToListAsync();

        //keep the order of the ids
        return productIds.Select(id => products.FirstOrDefault(product => product.Id == id)).Where(product => product != null).ToList();
    }

    public virtual async Task<Product> GetProductBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        sku = sku.Trim();

        return await _productRepository.Table
            .Where(product => !product.Deleted && product.Sku == sku)
            .OrderBy(product => product.Id)
            .FirstOrDefaultAsync();
    }

    public virtual async Task InsertProductAsync(Product product)
    {
        await _productRepository.InsertAsync(product);
    }

    public virtual async Task UpdateProductAsync(Product product)
    {
        await _productRepository.UpdateAsync(product);
    }

    public virtual Task<int> GetTotalStockQuantityAsync(Product product, bool useReservedQuantity = true, int warehouseId = 0)
    {
        ArgumentNullException.ThrowIfNull(product);

        // This stub ignores useReservedQuantity and warehouseId, so it always returns the
        // product's own StockQuantity. nopCommerce sums warehouse inventories for products that
        // use multiple warehouses, less the reserved quantity when asked.
        return Task.FromResult(product.ManageInventoryMethod == ManageInventoryMethod.ManageStock ? product.StockQuantity : 0);
    }

    public virtual async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
    {
        ArgumentNullException.ThrowIfNull(product);

        if (quantityToChange == 0)
            return;

        // The message argument is ignored here, and no stock quantity history is written.
        // nopCommerce records a history entry for each adjustment. For ManageStock it also handles
        // warehouse stock and low-stock activity.
        switch (product.ManageInventoryMethod)
        {
            case ManageInventoryMethod.ManageStock:
                product.StockQuantity += quantityToChange;
                await _productRepository.UpdateAsync(product);
                break;

            case ManageInventoryMethod.ManageStockByAttributes:
                if (string.IsNullOrEmpty(attributesXml))
                    break;

                var combination = (await _combinationRepository.Table.Where(item => item.ProductId == product.Id).ToListAsync())
                    .FirstOrDefault(item => ProductAttributeParser.AreSameAttributes(item.AttributesXml, attributesXml));
                if (combination == null)
                    break;

                combination.StockQuantity += quantityToChange;
                await _combinationRepository.UpdateAsync(combination);
                break;
        }
    }
}

#endregion

#region Product attributes

public partial interface IProductAttributeService
{
    Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);

    Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);

    Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);

    Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId);
}

public partial class ProductAttributeService : IProductAttributeService
{
    protected readonly IRepository<Product> _productRepository;
    protected readonly IRepository<ProductAttribute> _productAttributeRepository;
    protected readonly IRepository<ProductAttributeMapping> _productAttributeMappingRepository;
    protected readonly IRepository<ProductAttributeCombination> _combinationRepository;
    protected readonly IRepository<ProductAttributeCombinationPicture> _combinationPictureRepository;

    public ProductAttributeService(IRepository<Product> productRepository,
        IRepository<ProductAttribute> productAttributeRepository,
        IRepository<ProductAttributeMapping> productAttributeMappingRepository,
        IRepository<ProductAttributeCombination> combinationRepository,
        IRepository<ProductAttributeCombinationPicture> combinationPictureRepository)
    {
        _productRepository = productRepository;
        _productAttributeRepository = productAttributeRepository;
        _productAttributeMappingRepository = productAttributeMappingRepository;
        _combinationRepository = combinationRepository;
        _combinationPictureRepository = combinationPictureRepository;
    }

    public virtual async Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId)
    {
        return await _productAttributeRepository.GetByIdAsync(productAttributeId);
    }

    public virtual async Task<ProductAttributeMapping> GetProductAttributeMappingByIdAsync(int productAttributeMappingId)
    {
        return await _productAttributeMappingRepository.GetByIdAsync(productAttributeMappingId);
    }

    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId)
    {
        return await _combinationRepository.GetByIdAsync(productAttributeCombinationId);
    }

    /// <summary>
    /// Gets the combination with the SKU whose product is not deleted
    /// </summary>
    public virtual async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku)
    {
        if (string.IsNullOrEmpty(sku))
            return null;

        sku = sku.Trim();

        return await (from combination in _combinationRepository.Table
                      join product in _productRepository.Table on combination.ProductId equals product.Id
                      where combination.Sku == sku && !product.Deleted
                      orderby combination.Id
                      select combination).FirstOrDefaultAsync();
    }

    public virtual async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int combinationId)
    {
        return await _combinationPictureRepository.Table
            .Where(picture => picture.ProductAttributeCombinationId == combinationId)
            .OrderBy(picture => picture.Id)
            .ToListAsync();
    }
}

/// <summary>
/// Reads attributes XML: &lt;Attributes&gt;&lt;ProductAttribute ID="mapping id"&gt;&lt;ProductAttributeValue&gt;&lt;Value&gt;value id
/// &lt;/Value&gt;&lt;/ProductAttributeValue&gt;&lt;/ProductAttribute&gt;&lt;/Attributes&gt;
/// </summary>
public partial interface IProductAttributeParser
{
    /// <summary>
    /// Gets the attribute values selected in the XML (optionally of one mapping)
    /// </summary>
    Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
}

public partial class ProductAttributeParser : IProductAttributeParser
{
    protected readonly IRepository<ProductAttributeValue> _productAttributeValueRepository;

    public ProductAttributeParser(IRepository<ProductAttributeValue> productAttributeValueRepository)
    {
        _productAttributeValueRepository = productAttributeValueRepository;
    }

    /// <summary>
    /// Gets (mapping id, value id) pairs of the XML
    /// </summary>
    public static IList<(int MappingId, int ValueId)> ParseIds(string attributesXml)
    {
        var result = new List<(int, int)>();
        if (string.IsNullOrWhiteSpace(attributesXml))
            return result;

        try
        {
            foreach (var attribute in XDocument.Parse(attributesXml).Descendants("ProductAttribute"))
            {
                if (!int.TryParse((string)attribute.Attribute("ID"), out var mappingId))
                    continue;

                foreach (var value in attribute.Elements("ProductAttributeValue").Elements("Value"))
                {
                    if (int.TryParse(value.Value.Trim(), out var valueId))
                        result.Add((mappingId, valueId));
                }
            }
        }
        catch (System.Xml.XmlException)
        {
            //not attributes XML: no values
        }

        return result;
    }

    /// <summary>
    /// Whether two attributes XML select the same values
    /// </summary>
    public static bool AreSameAttributes(string attributesXml1, string attributesXml2)
    {
        var ids1 = ParseIds(attributesXml1).OrderBy(id => id.MappingId).ThenBy(id => id.ValueId);
        var ids2 = ParseIds(attributesXml2).OrderBy(id => id.MappingId).ThenBy(id => id.ValueId);

        return ids1.SequenceEqual(ids2);
    }

    public virtual async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
    {
        var ids = ParseIds(attributesXml)
            .Where(id => productAttributeMappingId == 0 || id.MappingId == productAttributeMappingId)
            .ToList();

        var values = new List<ProductAttributeValue>();
        foreach (var (mappingId, valueId) in ids)
        {
            var value = await _productAttributeValueRepository.GetByIdAsync(valueId);
            if (value != null && value.ProductAttributeMappingId == mappingId)
                values.Add(value);
        }

        return values;
    }
}

public partial interface IProductAttributeFormatter
{
    /// <summary>
    /// Formats the selected attributes as "Attribute: Value" lines joined by the separator
    /// </summary>
    Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store,
        string separator = "<br />", bool htmlEncode = true, bool renderPrices = true,
        bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
}

public partial class ProductAttributeFormatter : IProductAttributeFormatter
{
    protected readonly IProductAttributeParser _productAttributeParser;
    protected readonly IProductAttributeService _productAttributeService;

    public ProductAttributeFormatter(IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService)
    {
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
    }

    public virtual async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store,
        string separator = "<br />", bool htmlEncode = true, bool renderPrices = true,
        bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
    {
        // With renderProductAttributes false, this stub returns an empty string. nopCommerce still
        // renders gift card attributes of gift card products when renderGiftCardAttributes is set.
        // The customer, store and allowHyperlinks arguments are ignored here.
        if (!renderProductAttributes)
            return string.Empty;

        var lines = new List<string>();
        foreach (var value in await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml))
        {
            var mapping = await _productAttributeService.GetProductAttributeMappingByIdAsync(value.ProductAttributeMappingId);
            var attribute = mapping == null ? null : await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            if (attribute == null)
                continue;

            var line = $"{attribute.Name}: {value.Name}";
            // Price adjustments are printed as plain numbers here. nopCommerce converts them with
            // tax and currency and formats them with the currency.
            if (renderPrices && value.PriceAdjustment != decimal.Zero)
                line += value.PriceAdjustmentUsePercentage
                    ? $" [{(value.PriceAdjustment > 0 ? "+" : string.Empty)}{value.PriceAdjustment:0.##}%]"
                    : $" [{(value.PriceAdjustment > 0 ? "+" : string.Empty)}{value.PriceAdjustment:0.00}]";

            lines.Add(htmlEncode ? WebUtility.HtmlEncode(line) : line);
        }

        return string.Join(separator, lines);
    }
}

#endregion

#region Categories

public partial interface ICategoryService
{
    Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);

    Task<Category> GetCategoryByIdAsync(int categoryId);

    /// <summary>
    /// Gets the names of the category and its parents, root first, joined by the separator
    /// </summary>
    Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null,
        string separator = ">>", int languageId = 0);
}

public partial class CategoryService : ICategoryService
{
    protected readonly IRepository<Category> _categoryRepository;

    public CategoryService(IRepository<Category> categoryRepository)
    {
        _categoryRepository = categoryRepository;
    }

    public virtual async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false)
    {
        // storeId is ignored, so no store-mapping or ACL filtering takes place. The list is
        // ordered by parent id, display order and id. nopCommerce returns the categories sorted
        // into tree order.
        return await _categoryRepository.Table
            .Where(category => !category.Deleted && (showHidden || category.Published))
            .OrderBy(category => category.ParentCategoryId).ThenBy(category => category.DisplayOrder).ThenBy(category => category.Id)
            .ToListAsync();
    }

    public virtual async Task<Category> GetCategoryByIdAsync(int categoryId)
    {
        return await _categoryRepository.GetByIdAsync(categoryId);
    }

    public virtual async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null,
        string separator = ">>", int languageId = 0)
    {
        if (category == null)
            return string.Empty;

        var names = new List<string>();
        var visited = new HashSet<int>();
        while (category != null && !category.Deleted && visited.Add(category.Id))
        {
            // languageId is ignored, so the breadcrumb uses the stored names. nopCommerce uses the
            // localized names for the language.
            names.Insert(0, category.Name);

            var parentId = category.ParentCategoryId;
            category = parentId == 0
                ? null
                : allCategories != null
                    ? allCategories.FirstOrDefault(item => item.Id == parentId)
                    : await GetCategoryByIdAsync(parentId);
        }

        return string.Join(separator, names);
    }
}

#endregion

#region Manufacturers

public partial interface IManufacturerService
{
    Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);

    Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
}

public partial class ManufacturerService : IManufacturerService
{
    protected readonly IRepository<Manufacturer> _manufacturerRepository;
    protected readonly IRepository<ProductManufacturer> _productManufacturerRepository;

    public ManufacturerService(IRepository<Manufacturer> manufacturerRepository,
        IRepository<ProductManufacturer> productManufacturerRepository)
    {
        _manufacturerRepository = manufacturerRepository;
        _productManufacturerRepository = productManufacturerRepository;
    }

    public virtual async Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId)
    {
        return await _manufacturerRepository.GetByIdAsync(manufacturerId);
    }

    public virtual async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
    {
        return await (from productManufacturer in _productManufacturerRepository.Table
                      join manufacturer in _manufacturerRepository.Table on productManufacturer.ManufacturerId equals manufacturer.Id
                      where productManufacturer.ProductId == productId && !manufacturer.Deleted && (showHidden || manufacturer.Published)
                      orderby productManufacturer.DisplayOrder, productManufacturer.Id
                      select productManufacturer).ToListAsync();
    }
}

#endregion

#region Specification attributes

public partial interface ISpecificationAttributeService
{
    Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0);

    Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId);

    Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
}

public partial class SpecificationAttributeService : ISpecificationAttributeService
{
    protected readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
    protected readonly IRepository<SpecificationAttribute> _specificationAttributeRepository;
    protected readonly IRepository<SpecificationAttributeOption> _specificationAttributeOptionRepository;

    public SpecificationAttributeService(IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
        IRepository<SpecificationAttribute> specificationAttributeRepository,
        IRepository<SpecificationAttributeOption> specificationAttributeOptionRepository)
    {
        _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
        _specificationAttributeRepository = specificationAttributeRepository;
        _specificationAttributeOptionRepository = specificationAttributeOptionRepository;
    }

    public virtual async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0)
    {
        return await _productSpecificationAttributeRepository.Table
            .Where(attribute => productId == 0 || attribute.ProductId == productId)
            .OrderBy(attribute => attribute.DisplayOrder).ThenBy(attribute => attribute.Id)
            .ToListAsync();
    }

    public virtual async Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOptionId)
    {
        return await _specificationAttributeOptionRepository.GetByIdAsync(specificationAttributeOptionId);
    }

    public virtual async Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId)
    {
        return await _specificationAttributeRepository.GetByIdAsync(specificationAttributeId);
    }
}

#endregion
