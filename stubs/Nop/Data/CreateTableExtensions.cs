// Stands in for nopCommerce's Nop.Data.Extensions (FluentMigrator Create.TableFor<T>()).
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Extensions;

public static partial class FluentMigratorExtensions
{
    /// <summary>
    /// Creates the table of an entity (name from NopTableNames): Id int identity primary key, then one column
    /// per stored property (see NopColumns); reference types and nullables are nullable columns
    /// </summary>
    public static ICreateTableWithColumnSyntax TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        // Unlike nopCommerce, which also applies any IEntityBuilder for the entity (foreign keys,
        // string lengths, extra nullability), this stub derives each column from the property type
        // alone, so it creates no foreign keys.
        var table = expressionRoot.Table(NopTableNames.GetTableName(typeof(TEntity)));

        foreach (var property in NopColumns.GetColumns(typeof(TEntity)))
        {
            if (property.Name == nameof(BaseEntity.Id))
            {
                table.WithColumn(property.Name).AsInt32().PrimaryKey().Identity();
                continue;
            }

            var underlying = Nullable.GetUnderlyingType(property.PropertyType);
            var type = underlying ?? property.PropertyType;
            var column = table.WithColumn(property.Name);

            ICreateTableColumnOptionOrWithColumnSyntax options = type switch
            {
                _ when type == typeof(string) => column.AsString(int.MaxValue),
                _ when type == typeof(int) => column.AsInt32(),
                _ when type == typeof(long) => column.AsInt64(),
                _ when type == typeof(short) => column.AsInt16(),
                _ when type == typeof(byte) => column.AsByte(),
                _ when type == typeof(bool) => column.AsBoolean(),
                _ when type == typeof(decimal) => column.AsDecimal(18, 4),
                _ when type == typeof(double) => column.AsDouble(),
                _ when type == typeof(float) => column.AsFloat(),
                _ when type == typeof(DateTime) => column.AsDateTime2(),
                _ when type == typeof(DateTimeOffset) => column.AsDateTimeOffset(),
                _ when type == typeof(Guid) => column.AsGuid(),
                _ => column.AsBinary(int.MaxValue)
            };

            if (underlying != null || !type.IsValueType)
                options.Nullable();
            else
                options.NotNullable();
        }

        return table;
    }
}
