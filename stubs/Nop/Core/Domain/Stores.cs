// Stands in for nopCommerce's Nop.Core.Domain.Stores entities.
namespace Nop.Core.Domain.Stores;

public partial class Store : BaseEntity
{
    public string Name { get; set; }

    /// <summary>
    /// Store URL ending with "/"
    /// </summary>
    public string Url { get; set; }

    public int DisplayOrder { get; set; }

    public int DefaultLanguageId { get; set; }
}

public partial class StoreMapping : BaseEntity
{
    public int EntityId { get; set; }

    public string EntityName { get; set; }

    public int StoreId { get; set; }
}
