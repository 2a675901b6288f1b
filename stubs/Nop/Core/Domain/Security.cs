// Stands in for nopCommerce's Nop.Core.Domain.Security entities.
namespace Nop.Core.Domain.Security;

public partial class PermissionRecord : BaseEntity
{
    public string Name { get; set; }

    public string SystemName { get; set; }

    public string Category { get; set; }
}
