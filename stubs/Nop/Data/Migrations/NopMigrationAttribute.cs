// Stand-in for the nopCommerce host: migration attributes and the migration manager, written from the plug-in's calls.
using System.Globalization;
using System.Reflection;
using FluentMigrator;

namespace Nop.Data.Migrations;

/// <summary>
/// When a migration runs
/// </summary>
public enum MigrationProcessType
{
    NoMatter,
    Installation,
    Update
}

/// <summary>
/// A FluentMigrator migration whose version is taken from a date and time
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public partial class NopMigrationAttribute : MigrationAttribute
{
    private static readonly string[] _dateFormats =
        ["yyyy/MM/dd HH:mm:ss:fffffff", "yyyy/MM/dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss"];

    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : base(GetVersion(dateTime), description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    /// <summary>
    /// Gets when the migration runs
    /// </summary>
    public MigrationProcessType TargetMigrationProcess { get; }

    private static long GetVersion(string dateTime) =>
        DateTime.ParseExact(dateTime, _dateFormats, CultureInfo.InvariantCulture, DateTimeStyles.None).Ticks;
}

/// <summary>
/// Runs the migrations of an assembly
/// </summary>
public partial interface IMigrationManager
{
    void ApplyUpMigrations(Assembly assembly);

    void ApplyDownMigrations(Assembly assembly);
}
