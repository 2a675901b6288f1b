// Stands in for nopCommerce's Nop.Data.Migrations migration manager (FluentMigrator runner on SQLite).
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Runner;
using Microsoft.Extensions.DependencyInjection;

namespace Nop.Data.Migrations;

/// <summary>
/// Runs migrations against the shop database
/// </summary>
public partial interface IMigrationManager
{
    /// <summary>
    /// Runs Up() of the migration
    /// </summary>
    void ApplyUpMigration(IMigration migration);

    /// <summary>
    /// Runs Down() of the migration
    /// </summary>
    void ApplyDownMigration(IMigration migration);

    /// <summary>
    /// Runs Up() of every migration marked with NopMigration in the assembly (oldest first)
    /// </summary>
    void ApplyUpMigrations(Assembly assembly);

    /// <summary>
    /// Runs Down() of every migration marked with NopMigration in the assembly (newest first)
    /// </summary>
    void ApplyDownMigrations(Assembly assembly);
}

public partial class MigrationManager : IMigrationManager
{
    protected readonly NopDataProvider _dataProvider;

    public MigrationManager(NopDataProvider dataProvider)
    {
        _dataProvider = dataProvider;
    }

    protected virtual void Run(Action<IMigrationRunner> action)
    {
        using var serviceProvider = new ServiceCollection()
            .AddFluentMigratorCore()
            .ConfigureRunner(builder => builder
                .AddSQLite()
                .WithGlobalConnectionString(_dataProvider.ConnectionString))
            .BuildServiceProvider(false);

        using var scope = serviceProvider.CreateScope();
        action(scope.ServiceProvider.GetRequiredService<IMigrationRunner>());
    }

    protected virtual IList<IMigration> GetMigrations(Assembly assembly)
    {
        return assembly.GetTypes()
            .Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (Type: type, Attribute: type.GetCustomAttribute<NopMigrationAttribute>()))
            .Where(item => item.Attribute != null)
            .OrderBy(item => item.Attribute.Version)
            .Select(item => (IMigration)Activator.CreateInstance(item.Type))
            .ToList();
    }

    public virtual void ApplyUpMigration(IMigration migration)
    {
        Run(runner => runner.Up(migration));
    }

    public virtual void ApplyDownMigration(IMigration migration)
    {
        Run(runner => runner.Down(migration));
    }

    public virtual void ApplyUpMigrations(Assembly assembly)
    {
        Run(runner =>
        {
            foreach (var migration in GetMigrations(assembly))
                runner.Up(migration);
        });
    }

    public virtual void ApplyDownMigrations(Assembly assembly)
    {
        Run(runner =>
        {
            foreach (var migration in GetMigrations(assembly).Reverse())
                runner.Down(migration);
        });
    }
}
