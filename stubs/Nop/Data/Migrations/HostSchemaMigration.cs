// Stand-in for the nopCommerce host: the host's own tables (what a nopCommerce database already holds).
using FluentMigrator;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Plugins;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data.Extensions;
using Nop.Data.Mapping;

namespace Nop.Data.Migrations;

/// <summary>
/// Creates a table for every host entity that does not have one yet;
/// the host runs it by ApplyUpMigrations(typeof(HostSchemaMigration).Assembly)
/// </summary>
[NopMigration("2020/01/01 00:00:00", "Nop stand-in host base schema", MigrationProcessType.Installation)]
public class HostSchemaMigration : Migration
{
    private void CreateTable<TEntity>() where TEntity : BaseEntity
    {
        if (!Schema.Table(NameCompatibilityManager.GetTableName(typeof(TEntity))).Exists())
            Create.TableFor<TEntity>();
    }

    public override void Up()
    {
        // Just these 25 host tables are made here, where nopCommerce's own schema migration
        // creates every table of the host.
        CreateTable<Store>();
        CreateTable<Language>();
        CreateTable<LocaleStringResource>();
        CreateTable<Currency>();
        CreateTable<Country>();
        CreateTable<Customer>();
        CreateTable<Address>();
        CreateTable<Product>();
        CreateTable<Order>();
        CreateTable<OrderItem>();
        CreateTable<OrderNote>();
        CreateTable<GiftCard>();
        CreateTable<GiftCardUsageHistory>();
        CreateTable<RewardPointsHistory>();
        CreateTable<Shipment>();
        CreateTable<Setting>();
        CreateTable<GenericAttribute>();
        CreateTable<MessageTemplate>();
        CreateTable<EmailAccount>();
        CreateTable<QueuedEmail>();
        CreateTable<Download>();
        CreateTable<ScheduleTask>();
        CreateTable<PermissionRecord>();
        CreateTable<Log>();
        CreateTable<InstalledPlugin>();
    }

    public override void Down()
    {
        foreach (var type in new[]
                 {
                     typeof(InstalledPlugin), typeof(Log), typeof(PermissionRecord), typeof(ScheduleTask), typeof(Download),
                     typeof(QueuedEmail), typeof(EmailAccount), typeof(MessageTemplate), typeof(GenericAttribute), typeof(Setting),
                     typeof(Shipment), typeof(RewardPointsHistory), typeof(GiftCardUsageHistory), typeof(GiftCard), typeof(OrderNote),
                     typeof(OrderItem), typeof(Order), typeof(Product), typeof(Address), typeof(Customer), typeof(Country),
                     typeof(Currency), typeof(LocaleStringResource), typeof(Language), typeof(Store)
                 })
        {
            var table = NameCompatibilityManager.GetTableName(type);
            if (Schema.Table(table).Exists())
                Delete.Table(table);
        }
    }
}
