// Stands in for nopCommerce's data provider: linq2db over SQLite (Microsoft.Data.Sqlite).
using System.Reflection;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Microsoft.Data.Sqlite;
using Nop.Core;

namespace Nop.Data;

/// <summary>
/// linq2db metadata for BaseEntity types: table name from <see cref="NopTableNames"/>, Id as identity primary key,
/// columns by <see cref="NopColumns"/>, every other property not mapped
/// </summary>
public partial class NopMetadataReader : IMetadataReader
{
    public MappingAttribute[] GetAttributes(Type type)
    {
        if (!typeof(BaseEntity).IsAssignableFrom(type) || type.IsAbstract)
            return [];

        return [new TableAttribute(NopTableNames.GetTableName(type))];
    }

    public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
    {
        if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
            return [];

        if (!NopColumns.IsColumn(property))
            return [new NotColumnAttribute()];

        if (property.Name == nameof(BaseEntity.Id))
            return [new ColumnAttribute(property.Name), new PrimaryKeyAttribute(), new IdentityAttribute()];

        var canBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null;

        return [new ColumnAttribute(property.Name) { CanBeNull = canBeNull }];
    }

    public MemberInfo[] GetDynamicColumns(Type type)
    {
        return [];
    }

    public string GetObjectID()
    {
        return "." + nameof(NopMetadataReader) + ".";
    }
}

/// <summary>
/// Creates linq2db connections to the shop's SQLite database
/// </summary>
public partial class NopDataProvider
{
    private static readonly MappingSchema _mappingSchema = CreateMappingSchema();

    public NopDataProvider(string connectionString)
    {
        ConnectionString = connectionString;
        Options = new DataOptions()
            .UseSQLite(connectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(_mappingSchema);

        using var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL;";
        command.ExecuteNonQuery();
    }

    private static MappingSchema CreateMappingSchema()
    {
        var mappingSchema = new MappingSchema("NopStandIn");
        mappingSchema.AddMetadataReader(new NopMetadataReader());

        return mappingSchema;
    }

    /// <summary>
    /// Makes a connection string from configuration "ConnectionStrings:Nop" (e.g. "Data Source=App_Data/nop.db"):
    /// a relative file path is taken from the content root, and its folder is created
    /// </summary>
    public static string PrepareConnectionString(string connectionString, string contentRoot)
    {
        var builder = new SqliteConnectionStringBuilder(string.IsNullOrWhiteSpace(connectionString)
            ? "Data Source=App_Data/nop.db"
            : connectionString);

        if (!string.IsNullOrEmpty(builder.DataSource) && builder.DataSource != ":memory:" && builder.Mode != SqliteOpenMode.Memory)
        {
            var path = Path.IsPathRooted(builder.DataSource)
                ? builder.DataSource
                : Path.Combine(contentRoot ?? Directory.GetCurrentDirectory(), builder.DataSource);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            builder.DataSource = Path.GetFullPath(path);
        }

        return builder.ToString();
    }

    public string ConnectionString { get; }

    public DataOptions Options { get; }

    /// <summary>
    /// A connection for one operation (dispose it)
    /// </summary>
    public virtual DataConnection CreateDataConnection()
    {
        return new DataConnection(Options);
    }

    /// <summary>
    /// Creates the table of an entity type when it is missing
    /// </summary>
    public virtual void CreateTableIfNotExists(Type entityType)
    {
        typeof(NopDataProvider).GetMethod(nameof(CreateTable), BindingFlags.NonPublic | BindingFlags.Instance)!
            .MakeGenericMethod(entityType)
            .Invoke(this, null);
    }

    protected virtual void CreateTable<TEntity>() where TEntity : BaseEntity
    {
        using var db = CreateDataConnection();
        db.CreateTable<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
    }
}

/// <summary>
/// The data context of one service scope (request); it opens a connection for each query
/// </summary>
public partial class NopDataContext : DataContext
{
    public NopDataContext(NopDataProvider dataProvider) : base(dataProvider.Options)
    {
    }
}
