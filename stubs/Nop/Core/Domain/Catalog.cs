// Stands in for nopCommerce's Nop.Core.Domain.Catalog entities and enums (the members the plug-in uses).
namespace Nop.Core.Domain.Catalog;

/// <summary>
/// Defines catalog entities as plain properties. Each enum-typed property stores its value in the
/// matching integer Id property and casts in both directions, so an undefined number such as
/// ProductTypeId 7 reads back as an unnamed ProductType value instead of throwing.
/// </summary>
public enum ProductType
{
    SimpleProduct = 5,
    GroupedProduct = 10
}

public enum ManageInventoryMethod
{
    DontManageStock = 0,
    ManageStock = 1,
    ManageStockByAttributes = 2
}

public enum LowStockActivity
{
    Nothing = 0,
    DisableBuyButton = 1,
    Unpublish = 2
}

public enum SpecificationAttributeType
{
    Option = 0,
    CustomText = 10,
    CustomHtmlText = 20,
    Hyperlink = 30
}

public partial class Product : BaseEntity
{
    public int ProductTypeId { get; set; }

    public bool VisibleIndividually { get; set; }

    public string Name { get; set; }

    public string ShortDescription { get; set; }

    public string FullDescription { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public bool IsShipEnabled { get; set; }

    public int TaxCategoryId { get; set; }

    public int ManageInventoryMethodId { get; set; }

    public int StockQuantity { get; set; }

    public int LowStockActivityId { get; set; }

    public int OrderMinimumQuantity { get; set; }

    public int OrderMaximumQuantity { get; set; }

    public bool DisableBuyButton { get; set; }

    public decimal Price { get; set; }

    public decimal ProductCost { get; set; }

    public decimal Weight { get; set; }

    public DateTime? AvailableStartDateTimeUtc { get; set; }

    public DateTime? AvailableEndDateTimeUtc { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime UpdatedOnUtc { get; set; }

    public ProductType ProductType
    {
        get => (ProductType)ProductTypeId;
        set => ProductTypeId = (int)value;
    }

    public ManageInventoryMethod ManageInventoryMethod
    {
        get => (ManageInventoryMethod)ManageInventoryMethodId;
        set => ManageInventoryMethodId = (int)value;
    }

    public LowStockActivity LowStockActivity
    {
        get => (LowStockActivity)LowStockActivityId;
        set => LowStockActivityId = (int)value;
    }
}

public partial class ProductAttributeCombination : BaseEntity
{
    public int ProductId { get; set; }

    public string AttributesXml { get; set; }

    public int StockQuantity { get; set; }

    public string Sku { get; set; }

    public string ManufacturerPartNumber { get; set; }

    public string Gtin { get; set; }

    public decimal? OverriddenPrice { get; set; }
}

public partial class ProductAttributeCombinationPicture : BaseEntity
{
    public int ProductAttributeCombinationId { get; set; }

    public int PictureId { get; set; }
}

public partial class ProductAttribute : BaseEntity
{
    public string Name { get; set; }
}

public partial class ProductAttributeMapping : BaseEntity
{
    public int ProductId { get; set; }

    public int ProductAttributeId { get; set; }

    public int DisplayOrder { get; set; }
}

public partial class ProductAttributeValue : BaseEntity
{
    public int ProductAttributeMappingId { get; set; }

    public string Name { get; set; }

    public decimal PriceAdjustment { get; set; }

    public bool PriceAdjustmentUsePercentage { get; set; }

    public int DisplayOrder { get; set; }
}

public partial class Category : BaseEntity
{
    public string Name { get; set; }

    public int ParentCategoryId { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }

    public int DisplayOrder { get; set; }
}

public partial class Manufacturer : BaseEntity
{
    public string Name { get; set; }

    public bool Published { get; set; }

    public bool Deleted { get; set; }
}

public partial class ProductManufacturer : BaseEntity
{
    public int ProductId { get; set; }

    public int ManufacturerId { get; set; }

    public int DisplayOrder { get; set; }
}

public partial class ProductCategory : BaseEntity
{
    public int ProductId { get; set; }

    public int CategoryId { get; set; }

    public int DisplayOrder { get; set; }
}

public partial class SpecificationAttribute : BaseEntity
{
    public string Name { get; set; }
}

public partial class SpecificationAttributeOption : BaseEntity
{
    public int SpecificationAttributeId { get; set; }

    public string Name { get; set; }
}

public partial class ProductSpecificationAttribute : BaseEntity
{
    public int ProductId { get; set; }

    public int AttributeTypeId { get; set; }

    public int SpecificationAttributeOptionId { get; set; }

    public string CustomValue { get; set; }

    public int DisplayOrder { get; set; }

    public SpecificationAttributeType AttributeType
    {
        get => (SpecificationAttributeType)AttributeTypeId;
        set => AttributeTypeId = (int)value;
    }
}
