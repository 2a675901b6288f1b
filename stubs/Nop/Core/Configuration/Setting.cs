// Stands in for nopCommerce's setting entity (a stored key/value pair).
namespace Nop.Core.Configuration;

public partial class Setting : BaseEntity
{
    public string Name { get; set; }

    public string Value { get; set; }

    public int StoreId { get; set; }
}
