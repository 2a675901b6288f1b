// Stands in for nopCommerce's entity column mapping rules (which properties are stored).
using System.Reflection;
using Nop.Core;

namespace Nop.Data;

/// <summary>
/// Decides which entity properties are table columns: public properties with a public getter and setter of a
/// primitive type (string, numbers, bool, DateTime, Guid, byte[] and their nullables). Enum properties are not
/// stored: the entities keep them in the matching *Id int column.
/// </summary>
public static partial class NopColumns
{
    private static readonly HashSet<Type> _columnTypes = new()
    {
        typeof(string), typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(decimal),
        typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(Guid), typeof(byte[])
    };

    public static bool IsColumn(PropertyInfo property)
    {
        if (property.GetMethod is not { IsPublic: true, IsStatic: false } || property.SetMethod is not { IsPublic: true })
            return false;

        if (property.GetIndexParameters().Length > 0)
            return false;

        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;

        return _columnTypes.Contains(type);
    }

    /// <summary>
    /// Gets the column properties of an entity type; Id comes first
    /// </summary>
    public static IList<PropertyInfo> GetColumns(Type entityType)
    {
        return entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(IsColumn)
            .OrderBy(property => property.Name == nameof(BaseEntity.Id) ? 0 : 1)
            .ToList();
    }
}
