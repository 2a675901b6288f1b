// Stands in for nopCommerce's Nop.Core base entity type.
namespace Nop.Core;

/// <summary>
/// Base class for entities stored in the database; Id is the identity primary key
/// </summary>
public abstract partial class BaseEntity
{
    public int Id { get; set; }
}
