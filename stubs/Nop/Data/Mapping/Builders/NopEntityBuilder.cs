// Stand-in for the nopCommerce host: entity table builders, written from the plug-in's calls.
using FluentMigrator.Builders.Create.Table;
using Nop.Core;

namespace Nop.Data.Mapping.Builders;

/// <summary>
/// Describes the table of an entity beyond what its properties give
/// </summary>
public partial interface IEntityBuilder
{
    void MapEntity(CreateTableExpressionBuilder table);
}

/// <summary>
/// Describes the table of TEntity; found by Create.TableFor&lt;TEntity&gt;() in the entity's assembly
/// </summary>
public abstract partial class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
{
    public abstract void MapEntity(CreateTableExpressionBuilder table);
}
