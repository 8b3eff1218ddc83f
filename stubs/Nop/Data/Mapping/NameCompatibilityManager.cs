// Stand-in for the nopCommerce host: table and column names of entities, written from the plug-in's calls.
namespace Nop.Data.Mapping;

/// <summary>
/// Gives the table name of an entity type and the column name of a property
/// </summary>
public static partial class NameCompatibilityManager
{
    /// <summary>
    /// Gets the table name: the entity type's name
    /// </summary>
    public static string GetTableName(Type type) => type.Name;

    /// <summary>
    /// Gets the column name: the property's name
    /// </summary>
    public static string GetColumnName(Type type, string propertyName) => propertyName;
}
