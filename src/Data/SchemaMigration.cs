/*
 * Creates the plugin's four tables and their lookup indexes, checking for each table and each
 * index before creating it, so Up can run again on a database where some of them already exist.
 * Tables are created from their entities, which applies the entity builders' column mappings, and
 * the indexes are added only after all four tables are present. Down removes the log and tax
 * mapping tables when they exist.
 */
using FluentMigrator;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Data;

/// <summary>
/// Base schema migration introducing the order sync, refund sync, log and tax mapping tables.
/// </summary>
[NopMigration("2026/10/21 09:12:37:4826153", "MelveVo.EConomicIntegration base schema",
    MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// Index names are kept as constants because each one is used twice, in the existence check and
    /// in the create call; if the two differed, a rerun would try to create an index that is
    /// already there.
    /// </summary>
    private const string IdxSyncOrderId = "IX_ZENDATRA_ECO_OrderSync_OrderId";
    private const string IdxSyncStoreStatus = "IX_ZENDATRA_ECO_OrderSync_StoreId_StatusId";
    private const string IdxSyncStoreDocStatus = "IX_ZENDATRA_ECO_OrderSync_StoreId_DocumentStatusId";
    private const string IdxSyncBookedInvoice = "IX_ZENDATRA_ECO_OrderSync_BookedInvoiceNumber";
    private const string IdxSyncDraftInvoice = "IX_ZENDATRA_ECO_OrderSync_DraftInvoiceNumber";
    private const string IdxSyncAgreementPayment = "IX_ZENDATRA_ECO_OrderSync_AgreementNumber_PaymentStatusId";

    private const string IdxRefundOrderId = "IX_ZENDATRA_ECO_RefundSync_OrderId";
    private const string IdxRefundStoreStatus = "IX_ZENDATRA_ECO_RefundSync_StoreId_StatusId";
    private const string IdxRefundCreditNoteBooked = "IX_ZENDATRA_ECO_RefundSync_CreditNoteBookedNumber";

    private const string IdxLogCreatedOnDesc = "IX_ZENDATRA_ECO_Log_CreatedOnUtc";
    private const string IdxLogOrderId = "IX_ZENDATRA_ECO_Log_OrderId";

    /// <summary>
    /// Table names come from NameCompatibilityManager rather than the type name, so any mapped name
    /// is what the existence checks and Down look for.
    /// </summary>
    private static string SyncTableName => NameCompatibilityManager.GetTableName(typeof(EConomicOrderSync));
    private static string RefundTableName => NameCompatibilityManager.GetTableName(typeof(EConomicRefundSync));
    private static string LogTableName => NameCompatibilityManager.GetTableName(typeof(EConomicLog));
    private static string TaxMappingTableName => NameCompatibilityManager.GetTableName(typeof(EConomicTaxMapping));

    public override void Up()
    {
        // Tables come first because every index below is created on one of these tables and needs
        // it to exist.
        if (!Schema.Table(SyncTableName).Exists())
            Create.TableFor<EConomicOrderSync>();

        if (!Schema.Table(RefundTableName).Exists())
            Create.TableFor<EConomicRefundSync>();

        if (!Schema.Table(LogTableName).Exists())
            Create.TableFor<EConomicLog>();

        if (!Schema.Table(TaxMappingTableName).Exists())
            Create.TableFor<EConomicTaxMapping>();

        // ---- Order sync indexes ----

        // Unique index on OrderId.
        if (!Schema.Table(SyncTableName).Index(IdxSyncOrderId).Exists())
        {
            // Unique, so the database rejects a second order sync row with the same OrderId; each
            // order has at most one row.
            Create.Index(IdxSyncOrderId)
                .OnTable(SyncTableName).OnColumn(nameof(EConomicOrderSync.OrderId)).Ascending()
                .WithOptions().Unique()
                .WithOptions().NonClustered();
        }

        // (StoreId, StatusId).
        if (!Schema.Table(SyncTableName).Index(IdxSyncStoreStatus).Exists())
        {
            // StoreId leads the key, so this index also serves filters on StoreId alone, but not
            // lookups on StatusId alone.
            Create.Index(IdxSyncStoreStatus)
                .OnTable(SyncTableName)
                .OnColumn(nameof(EConomicOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(EConomicOrderSync.StatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // (StoreId, DocumentStatusId).
        if (!Schema.Table(SyncTableName).Index(IdxSyncStoreDocStatus).Exists())
        {
            Create.Index(IdxSyncStoreDocStatus)
                .OnTable(SyncTableName)
                .OnColumn(nameof(EConomicOrderSync.StoreId)).Ascending()
                .OnColumn(nameof(EConomicOrderSync.DocumentStatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Booked invoice number lookup.
        if (!Schema.Table(SyncTableName).Index(IdxSyncBookedInvoice).Exists())
        {
            // Single-column lookups on the booked and draft invoice numbers let a sync row be
            // found from a document number.
            Create.Index(IdxSyncBookedInvoice)
                .OnTable(SyncTableName).OnColumn(nameof(EConomicOrderSync.BookedInvoiceNumber))
                .Ascending()
                .WithOptions().NonClustered();
        }

        // Draft invoice number lookup.
        if (!Schema.Table(SyncTableName).Index(IdxSyncDraftInvoice).Exists())
        {
            Create.Index(IdxSyncDraftInvoice)
                .OnTable(SyncTableName).OnColumn(nameof(EConomicOrderSync.DraftInvoiceNumber))
                .Ascending()
                .WithOptions().NonClustered();
        }

        // Composite — AgreementNumber + PaymentStatusId.
        if (!Schema.Table(SyncTableName).Index(IdxSyncAgreementPayment).Exists())
        {
            // AgreementNumber leads, so lookups by agreement alone or by agreement plus payment
            // status can use this index.
            Create.Index(IdxSyncAgreementPayment)
                .OnTable(SyncTableName)
                .OnColumn(nameof(EConomicOrderSync.AgreementNumber)).Ascending()
                .OnColumn(nameof(EConomicOrderSync.PaymentStatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // ---- Refund sync indexes ----

        // Lookup index on OrderId.
        if (!Schema.Table(RefundTableName).Index(IdxRefundOrderId).Exists())
        {
            // Not unique, unlike the order sync OrderId index, so one order may have several
            // refund rows.
            Create.Index(IdxRefundOrderId)
                .OnTable(RefundTableName).OnColumn(nameof(EConomicRefundSync.OrderId)).Ascending()
                .WithOptions().NonClustered();
        }

        // (StoreId, StatusId).
        if (!Schema.Table(RefundTableName).Index(IdxRefundStoreStatus).Exists())
        {
            Create.Index(IdxRefundStoreStatus)
                .OnTable(RefundTableName)
                .OnColumn(nameof(EConomicRefundSync.StoreId)).Ascending()
                .OnColumn(nameof(EConomicRefundSync.StatusId)).Ascending()
                .WithOptions().NonClustered();
        }

        // Booked credit note number lookup.
        if (!Schema.Table(RefundTableName).Index(IdxRefundCreditNoteBooked).Exists())
        {
            Create.Index(IdxRefundCreditNoteBooked)
                .OnTable(RefundTableName).OnColumn(nameof(EConomicRefundSync.CreditNoteBookedNumber))
                .Ascending()
                .WithOptions().NonClustered();
        }

        // ---- Log indexes ----

        // Most-recent-first listing.
        if (!Schema.Table(LogTableName).Index(IdxLogCreatedOnDesc).Exists())
        {
            // Descending on CreatedOnUtc so listings ordered newest first read the index in its
            // stored order.
            Create.Index(IdxLogCreatedOnDesc)
                .OnTable(LogTableName).OnColumn(nameof(EConomicLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();
        }

        // Logs filtered by OrderId.
        if (!Schema.Table(LogTableName).Index(IdxLogOrderId).Exists())
        {
            Create.Index(IdxLogOrderId)
                .OnTable(LogTableName).OnColumn(nameof(EConomicLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
        }
    }

    /// <summary>
    /// Each delete is guarded, so a missing table is skipped instead of failing; only these two
    /// tables are dropped here, and the order sync and refund sync tables remain.
    /// </summary>
    public override void Down()
    {
        if (Schema.Table(LogTableName).Exists()) 
            Delete.Table(LogTableName);

        if (Schema.Table(TaxMappingTableName).Exists())
            Delete.Table(TaxMappingTableName);
    }
}
