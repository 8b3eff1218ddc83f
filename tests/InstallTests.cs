/*
 * Checks, against the running host, that the plug-in was installed when the host first started. It
 * then checks that uninstalling removes its settings, a resource, the scheduled task, the message
 * template, the permission and the log and tax mapping tables, and it reinstalls the plug-in
 * afterwards. ExistingTables reads the SQLite file directly, and InstalledStateAsync gathers the
 * other pieces through the host's services in a new scope.
 */
using MelveVo.Plugin.Misc.EConomicIntegration;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Microsoft.Data.Sqlite;
using Nop.Core.Domain.Configuration;
using Nop.Data;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Services.Security;
using NopHost;

namespace EConomicIntegration.Tests;

[Collection("host")]
public class InstallTests(HostFixture host)
{
    /// <summary>
    /// ExistingTables keeps sqlite_master's order and is compared to this array as a sequence, so
    /// the order here must match the order in which sqlite_master lists the tables.
    /// </summary>
    private static readonly string[] Tables = ["EConomicOrderSync", "EConomicRefundSync", "EConomicLog", "EConomicTaxMapping"];

    private IList<string> ExistingTables()
    {
        using var connection = new SqliteConnection($"Data Source={Path.Combine(host.ContentRoot, "App_Data", "nop.db")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        using var reader = command.ExecuteReader();
        var names = new List<string>();
        while (reader.Read())
            names.Add(reader.GetString(0));
        // Filters to the plug-in's tables but keeps the order they were read in, not the order of
        // Tables.
        return names.Where(Tables.Contains).ToList();
    }

    private async Task<(int Settings, string Resource, bool Task, bool Template, bool Permission)> InstalledStateAsync()
    {
        using var scope = host.Scope();
        // Counts setting rows by their name prefix, ignoring case, so every stored property of the
        // plug-in's settings class counts, for every store.
        var settings = (await host.Get<IRepository<Setting>>(scope).GetAllAsync())
            .Count(setting => setting.Name.StartsWith("economicintegrationsettings.", StringComparison.OrdinalIgnoreCase));
        // After uninstall the test expects the key itself back from GetResourceAsync, which is how
        // a missing resource shows up here.
        var resource = await host.Get<ILocalizationService>(scope).GetResourceAsync("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.Enabled");
        var task = await host.Get<IScheduleTaskService>(scope).GetTaskByTypeAsync(EConomicDefaults.TaskType) != null;
        var template = (await host.Get<IMessageTemplateService>(scope).GetMessageTemplatesByNameAsync(EConomicDefaults.InvoiceEmailTemplateName)).Any();
        var permission = await host.Get<IPermissionService>(scope).AuthorizeAsync(EConomicDefaults.ExportInvoicesPermission);
        return (settings, resource, task, template, permission);
    }

    [Fact]
    public async Task Host_installs_the_plugin_on_first_start_and_uninstall_removes_it()
    {
        var manager = host.App.Services.GetService(typeof(PluginManager)) as PluginManager;
        Assert.True(manager!.GetDescriptor(PluginLog.SystemName)!.Installed);
        Assert.Equal(Tables, ExistingTables());
        var installed = await InstalledStateAsync();
        // Only checks that more than 40 settings rows exist, not which ones.
        Assert.True(installed.Settings > 40);
        Assert.Equal("Enabled", installed.Resource);
        Assert.True(installed.Task && installed.Template && installed.Permission);
        using (var scope = host.Scope())
        {
            // what the startup registers resolves in the running host: the service, the task; the host registers the event consumer once
            Assert.NotNull(host.Get<IEConomicService>(scope));
            Assert.NotNull(host.Get<EConomicTask>(scope));
            // Single fails if the consumer is registered twice as well as if it is missing.
            Assert.Single(scope.ServiceProvider.GetServices<IConsumer<OrderPaidEvent>>());
        }

        // Uninstalling changes the shared host's database, so the finally block reinstalls the
        // plug-in even when an assertion fails, keeping the other tests in the collection working.
        await manager.UninstallAsync(PluginLog.SystemName);
        try
        {
            var removed = await InstalledStateAsync();
            Assert.Equal(0, removed.Settings);
            Assert.Equal("Admin.MelveVo.Plugin.Misc.EConomicIntegration.Fields.Enabled", removed.Resource);
            Assert.False(removed.Task || removed.Template || removed.Permission);
            // the schema migration's Down drops the log and tax mapping tables
            Assert.DoesNotContain("EConomicLog", ExistingTables());
            Assert.DoesNotContain("EConomicTaxMapping", ExistingTables());
        }
        finally
        {
            await manager.InstallAsync(PluginLog.SystemName);
        }
        // After reinstalling, all four tables exist again, in the same order as before.
        Assert.Equal(Tables, ExistingTables());
    }
}
