// Stands in for nopCommerce's Nop.Data.Migrations migration attribute and process type.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter = 0,
    Installation = 5,
    Update = 10
}

/// <summary>
/// A migration whose version is the date and time given as "yyyy/MM/dd HH:mm:ss:fffffff"
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public partial class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : base(GetVersion(dateTime), description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    private static long GetVersion(string dateTime)
    {
        return DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks;
    }

    public MigrationProcessType TargetMigrationProcess { get; }
}
