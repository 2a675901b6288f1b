// Stands in for nopCommerce's entity-to-table name mapping (its name-compatibility lookup).
using System.Collections.Concurrent;
using System.Reflection;

namespace Nop.Data;

/// <summary>
/// Maps entity types to table names; used by the repositories (linq2db mapping) and by Create.TableFor&lt;T&gt;().
/// <para>Resolution order: a name registered with <see cref="Register"/>; otherwise a public const string
/// "{TypeName}TableName" - or, with the type name's first word removed, e.g. AllegroAccount -> "AccountTableName" -
/// declared on a type named "SchemaMigration" in the entity's assembly; otherwise the entity's type name.</para>
/// </summary>
public static partial class NopTableNames
{
    private static readonly ConcurrentDictionary<Type, string> _names = new();

    /// <summary>
    /// Registers the table name of an entity type (takes precedence over the convention)
    /// </summary>
    public static void Register(Type entityType, string tableName)
    {
        _names[entityType] = tableName;
    }

    /// <summary>
    /// Gets the table name of an entity type
    /// </summary>
    public static string GetTableName(Type entityType)
    {
        return _names.GetOrAdd(entityType, ResolveTableName);
    }

    private static string ResolveTableName(Type entityType)
    {
        var typeName = entityType.Name;
        var candidates = new List<string> { typeName + "TableName" };

        var secondWord = Enumerable.Range(1, Math.Max(0, typeName.Length - 1)).FirstOrDefault(i => char.IsUpper(typeName[i]));
        if (secondWord > 0)
            candidates.Add(typeName[secondWord..] + "TableName");

        Type[] types;
        try
        {
            types = entityType.Assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException exception)
        {
            types = exception.Types.Where(type => type != null).ToArray();
        }

        foreach (var migrationType in types.Where(type => type.Name == "SchemaMigration"))
        {
            foreach (var candidate in candidates)
            {
                var field = migrationType.GetField(candidate, BindingFlags.Public | BindingFlags.Static);
                if (field is { IsLiteral: true } && field.FieldType == typeof(string))
                    return (string)field.GetRawConstantValue();
            }
        }

        return typeName;
    }
}
