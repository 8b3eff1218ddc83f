/*
 * Sets explicit column types for the refund sync table: the two text columns are nullable strings
 * and the refunded amount is a NOT NULL decimal, with column names resolved through
 * NameCompatibilityManager.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Data;

/// <summary>
/// Schema builder for <see cref="EConomicRefundSync"/>.
/// </summary>
public class EConomicRefundSyncBuilder : NopEntityBuilder<EConomicRefundSync>
{
    public override void MapEntity(CreateTableExpressionBuilder table)
    {
        // The credit note draft number gets the same length 64 as the draft invoice column of the
        // order sync table; decimal(18,4) keeps 4 fractional digits, so 99.5 is stored as 99.5000.
        table
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicRefundSync), nameof(EConomicRefundSync.OriginalAgreementNumber))).AsString(50).Nullable()
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicRefundSync), nameof(EConomicRefundSync.CreditNoteDraftNumber))).AsString(64).Nullable()
            .WithColumn(Nop.Data.Mapping.NameCompatibilityManager.GetColumnName(typeof(EConomicRefundSync), nameof(EConomicRefundSync.RefundedAmount))).AsDecimal(18, 4);
    }
}
