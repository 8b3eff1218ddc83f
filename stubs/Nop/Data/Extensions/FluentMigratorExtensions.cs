// Stand-in for the nopCommerce host: creating an entity's table from its properties and builder, written from the plug-in's calls.
using System.Reflection;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data.Extensions;

/// <summary>
/// FluentMigrator helpers for entity tables
/// </summary>
public static class FluentMigratorExtensions
{
    /// <summary>
    /// Creates the table of TEntity: an identity Id, the columns its NopEntityBuilder maps, then a column for every
    /// other public read/write property (value types NOT NULL, reference types NULL) except enum wrappers
    /// </summary>
    public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
    {
        var type = typeof(TEntity);
        var table = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));

        table.WithColumn(NameCompatibilityManager.GetColumnName(type, nameof(BaseEntity.Id))).AsInt32().PrimaryKey().Identity();

        // Only the entity's own assembly is searched for a builder here, whereas nopCommerce's
        // type finder looks through every loaded assembly.
        var builderType = type.Assembly.GetTypes().FirstOrDefault(t =>
            !t.IsAbstract && typeof(NopEntityBuilder<TEntity>).IsAssignableFrom(t));
        if (builderType != null)
            ((IEntityBuilder)Activator.CreateInstance(builderType)).MapEntity(table);

        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0);

        foreach (var property in properties)
        {
            var columnName = NameCompatibilityManager.GetColumnName(type, property.Name);
            if (table.Expression.Columns.Any(column => string.Equals(column.Name, columnName, StringComparison.OrdinalIgnoreCase)))
                continue;

            var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            // enum properties wrap an int *Id column and are not stored themselves
            if (propertyType.IsEnum)
                continue;

            var column = table.WithColumn(columnName);
            ICreateTableColumnOptionOrWithColumnSyntax typed;

            // A property type outside this list throws here, whereas nopCommerce leaves properties
            // of unmapped types out of the table.
            if (propertyType == typeof(int))
                typed = column.AsInt32();
            else if (propertyType == typeof(long))
                typed = column.AsInt64();
            else if (propertyType == typeof(short))
                typed = column.AsInt16();
            else if (propertyType == typeof(byte))
                typed = column.AsByte();
            else if (propertyType == typeof(string))
                typed = column.AsString(int.MaxValue);
            else if (propertyType == typeof(bool))
                typed = column.AsBoolean();
            else if (propertyType == typeof(decimal))
                typed = column.AsDecimal(18, 4);
            else if (propertyType == typeof(double))
                typed = column.AsDouble();
            else if (propertyType == typeof(float))
                typed = column.AsFloat();
            else if (propertyType == typeof(DateTime))
                typed = column.AsDateTime2();
            else if (propertyType == typeof(DateTimeOffset))
                typed = column.AsDateTimeOffset();
            else if (propertyType == typeof(Guid))
                typed = column.AsGuid();
            else if (propertyType == typeof(byte[]))
                typed = column.AsBinary(int.MaxValue);
            else if (propertyType == typeof(TimeSpan))
                typed = column.AsTime();
            else
                throw new NotSupportedException($"No column type for {type.Name}.{property.Name} ({property.PropertyType.Name})");

            if (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                typed.Nullable();
            else
                typed.NotNullable();
        }
    }
}
