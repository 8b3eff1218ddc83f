/*
 * Sets the database column types for the order sync table when the framework builds it from the
 * entity: five columns get explicit lengths, precision and nullability, and each column name is
 * looked up through NameCompatibilityManager so it matches the name used elsewhere in the mapping.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Data;

/// <summary>
/// Schema builder for <see cref="EConomicOrderSync"/>.
/// </summary>
public class EConomicOrderSyncBuilder : NopEntityBuilder<EConomicOrderSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The three strings accept NULL, while both amounts are NOT NULL decimal(18,4): up to 14
        // digits before the point and 4 after, so 1234.5678 fits exactly.
        table
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicOrderSync), nameof(EConomicOrderSync.AgreementNumber))).AsString(50).Nullable()
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicOrderSync), nameof(EConomicOrderSync.EConomicCurrency))).AsString(10).Nullable()
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicOrderSync), nameof(EConomicOrderSync.DraftInvoiceNumber))).AsString(64).Nullable()
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicOrderSync), nameof(EConomicOrderSync.BookedAmount))).AsDecimal(18, 4)
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicOrderSync), nameof(EConomicOrderSync.BookedVatAmount))).AsDecimal(18, 4);
    }
}
