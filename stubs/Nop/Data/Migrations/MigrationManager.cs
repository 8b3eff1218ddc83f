// Stand-in for the nopCommerce host: the migration manager, running FluentMigrator's in-process runner for SQLite.
using System.Reflection;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

/// <summary>
/// Runs the migrations of an assembly up (install) or down (uninstall) against the host's SQLite database
/// </summary>
public partial class MigrationManager : IMigrationManager
{
    private readonly string _connectionString;

    public MigrationManager(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Creates the database file's folder and switches the database to write-ahead logging
    /// </summary>
    protected virtual void EnsureDatabase()
    {
        var dataSource = new SqliteConnectionStringBuilder(_connectionString).DataSource;
        if (!string.IsNullOrEmpty(dataSource) && dataSource != ":memory:")
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(dataSource));
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);
        }

        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA journal_mode=WAL;";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Builds a runner that sees the migrations of one assembly
    /// </summary>
    protected virtual ServiceProvider CreateRunnerServices(Assembly assembly)
    {
        return new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite()
                .WithGlobalConnectionString(_connectionString)
                .ScanIn(assembly).For.Migrations())
            .Configure<RunnerOptions>(options => options.AllowBreakingChange = true)
            .BuildServiceProvider(false);
    }

    /// <summary>
    /// Applies every migration of the assembly not yet applied, oldest first
    /// </summary>
    public virtual void ApplyUpMigrations(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        EnsureDatabase();

        using var services = CreateRunnerServices(assembly);
        using var scope = services.CreateScope();
        scope.ServiceProvider.GetRequiredService<IMigrationRunner>().MigrateUp();
    }

    /// <summary>
    /// Reverts every applied migration of the assembly, newest first, and removes their version rows
    /// </summary>
    public virtual void ApplyDownMigrations(Assembly assembly)
    {
        ArgumentNullException.ThrowIfNull(assembly);
        EnsureDatabase();

        using var services = CreateRunnerServices(assembly);
        using var scope = services.CreateScope();
        var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
        var versionLoader = scope.ServiceProvider.GetRequiredService<IVersionLoader>();
        versionLoader.LoadVersionInfo();

        var migrations = scope.ServiceProvider.GetRequiredService<IMigrationInformationLoader>().LoadMigrations();
        foreach (var migration in migrations.OrderByDescending(pair => pair.Key).Select(pair => pair.Value))
        {
            if (!versionLoader.VersionInfo.HasAppliedMigration(migration.Version))
                continue;

            runner.ApplyMigrationDown(migration, true);
        }
    }
}
