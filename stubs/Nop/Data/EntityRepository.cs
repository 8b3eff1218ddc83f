// Stand-in for the nopCommerce host: entity repositories over SQLite with linq2db, one data connection per scope.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Data.Mapping;

namespace Nop.Data;

/// <summary>
/// Maps every entity by convention: table = NameCompatibilityManager's table name, a column for every public
/// read/write property of a simple type (enum wrappers and computed properties are left out), Id the identity key
/// </summary>
public partial class NopMetadataReader : IMetadataReader
{
    private static readonly HashSet<Type> _simpleTypes =
    [
        typeof(int), typeof(long), typeof(short), typeof(byte), typeof(bool), typeof(string), typeof(decimal),
        typeof(double), typeof(float), typeof(DateTime), typeof(DateTimeOffset), typeof(TimeSpan), typeof(Guid), typeof(byte[])
    ];

    /// <summary>
    /// Gets whether the property is stored in a column
    /// </summary>
    public static bool IsColumn(PropertyInfo property)
    {
        if (!property.CanRead || !property.CanWrite || property.GetIndexParameters().Length > 0
            || property.GetMethod?.IsPublic != true || property.SetMethod?.IsPublic != true)
            return false;

        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        return _simpleTypes.Contains(type);
    }

    public MappingAttribute[] GetAttributes(Type type)
    {
        if (!typeof(BaseEntity).IsAssignableFrom(type))
            return [];

        return [new TableAttribute(NameCompatibilityManager.GetTableName(type)) { IsColumnAttributeRequired = true }];
    }

    public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
    {
        if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property || !IsColumn(property))
            return [];

        var column = new ColumnAttribute(NameCompatibilityManager.GetColumnName(type, property.Name))
        {
            CanBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null
        };

        if (property.Name != nameof(BaseEntity.Id))
            return [column];

        column.IsPrimaryKey = true;
        column.IsIdentity = true;
        column.SkipOnInsert = true;
        column.SkipOnUpdate = true;
        return [column];
    }

    public MemberInfo[] GetDynamicColumns(Type type) => [];

    public string GetObjectID() => "." + nameof(NopMetadataReader) + ".";
}

/// <summary>
/// The host's data connection to its SQLite database
/// </summary>
public partial class NopDataConnection : DataConnection
{
    private static readonly Lazy<MappingSchema> _mappingSchema = new(() =>
    {
        var mappingSchema = new MappingSchema("NopStandIn");
        mappingSchema.AddMetadataReader(new NopMetadataReader());

        // the host keeps every date in UTC
        mappingSchema.SetConvertExpression<DateTime, DateTime>(date => DateTime.SpecifyKind(date, DateTimeKind.Utc));
        mappingSchema.SetConvertExpression<DateTime?, DateTime?>(date =>
            date.HasValue ? DateTime.SpecifyKind(date.Value, DateTimeKind.Utc) : null);
        return mappingSchema;
    });

    public NopDataConnection(string connectionString)
        : base(new DataOptions()
            .UseSQLite(connectionString, SQLiteProvider.Microsoft)
            .UseMappingSchema(_mappingSchema.Value))
    {
    }
}

/// <summary>
/// Reads and writes one entity type through the scope's data connection
/// </summary>
public partial class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
{
    private readonly NopDataConnection _dataConnection;

    public EntityRepository(NopDataConnection dataConnection)
    {
        _dataConnection = dataConnection;
    }

    public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

    public async Task<TEntity> GetByIdAsync(int? id)
    {
        if (!id.HasValue || id.Value == 0)
            return null;

        return await Table.FirstOrDefaultAsync(entity => entity.Id == id.Value);
    }

    public async Task<IList<TEntity>> GetByIdsAsync(IList<int> ids)
    {
        if (ids == null || ids.Count == 0)
            return new List<TEntity>();

        var entities = await Table.Where(entity => ids.Contains(entity.Id)).ToListAsync();

        // keep the order of the identifiers
        var byId = entities.ToDictionary(entity => entity.Id);
        return ids.Where(byId.ContainsKey).Select(id => byId[id]).ToList();
    }

    public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null)
    {
        var query = func != null ? func(Table) : Table;
        return await query.ToListAsync();
    }

    public async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        var query = func != null ? func(Table) : Table;
        return await query.ToPagedListAsync(pageIndex, pageSize);
    }

    /// <summary>
    /// Only writes the row and copies the new identity into Id. It publishes no event, unlike the
    /// repository in nopCommerce, which by default publishes an entity-inserted event after the
    /// insert.
    /// </summary>
    public async Task InsertAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);
    }

    /// <summary>
    /// Only updates the row. It publishes no event, unlike the repository in nopCommerce, which by
    /// default publishes an entity-updated event.
    /// </summary>
    public async Task UpdateAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataConnection.UpdateAsync(entity);
    }

    /// <summary>
    /// Always removes the row and publishes no event. The repository in nopCommerce instead sets
    /// Deleted on an entity that implements ISoftDeletedEntity and updates it, and it publishes an
    /// entity-deleted event.
    /// </summary>
    public async Task DeleteAsync(TEntity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);
        await _dataConnection.DeleteAsync(entity);
    }

    /// <summary>
    /// Removes all the rows by their Ids in one statement and publishes no events. The repository
    /// in nopCommerce marks soft-deletable entities as deleted instead, and it publishes a deleted
    /// event for each entity.
    /// </summary>
    public async Task DeleteAsync(IList<TEntity> entities)
    {
        ArgumentNullException.ThrowIfNull(entities);
        if (entities.Count == 0)
            return;

        var ids = entities.Select(entity => entity.Id).ToList();
        await Table.Where(entity => ids.Contains(entity.Id)).DeleteAsync();
    }

    public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
    {
        ArgumentNullException.ThrowIfNull(predicate);
        return await Table.Where(predicate).DeleteAsync();
    }
}
