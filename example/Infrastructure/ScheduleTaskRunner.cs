// Example host: the schedule task runner - runs each enabled schedule task on its period (a background
// service) and at once on request (the schedule task page's "Run now"), each run in a fresh DI scope.
using System.Collections.Concurrent;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.ScheduleTasks;

namespace Example.Infrastructure;

public class ScheduleTaskRunner
{
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly ConcurrentDictionary<int, SemaphoreSlim> _locks = new();

    public ScheduleTaskRunner(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    /// <summary>
    /// Finds the task class by the type name stored in the task record ("Namespace.Class" or assembly-qualified)
    /// </summary>
    public static Type ResolveType(string typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
            return null;

        return Type.GetType(typeName.Trim(), false)
            ?? AppDomain.CurrentDomain.GetAssemblies()
                .Select(assembly => assembly.GetType(typeName.Split(',')[0].Trim(), false))
                .FirstOrDefault(type => type != null);
    }

    /// <summary>
    /// Runs the task now; returns null on success or the error message. A task already running is not started twice.
    /// </summary>
    public async Task<string> RunAsync(int taskId, CancellationToken cancellationToken = default)
    {
        var gate = _locks.GetOrAdd(taskId, _ => new SemaphoreSlim(1, 1));
        if (!await gate.WaitAsync(0, cancellationToken))
            return "The task is already running.";

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var services = scope.ServiceProvider;
            var taskService = services.GetRequiredService<IScheduleTaskService>();
            var task = await taskService.GetTaskByIdAsync(taskId);
            if (task == null)
                return "The task was not found.";

            var type = ResolveType(task.Type);
            if (type == null || ActivatorUtilities.GetServiceOrCreateInstance(services, type) is not IScheduleTask instance)
                return $"The task type {task.Type} was not found.";

            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);

            string error = null;
            try
            {
                await instance.ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                error = exception.Message;
                await services.GetRequiredService<Nop.Services.Logging.ILogger>().ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
                if (task.StopOnError)
                    task.Enabled = false;
            }

            task.LastEndUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);

            return error;
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Runs every enabled task whose period has passed since its last start
    /// </summary>
    public async Task RunDueTasksAsync(CancellationToken cancellationToken)
    {
        IList<ScheduleTask> tasks;
        using (var scope = _scopeFactory.CreateScope())
            tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();

        foreach (var task in tasks.Where(task => task.Enabled && task.Seconds > 0))
        {
            if (cancellationToken.IsCancellationRequested)
                return;

            var last = task.LastStartUtc ?? task.LastEnabledUtc ?? DateTime.MinValue;
            if (DateTime.UtcNow >= last.AddSeconds(task.Seconds))
                await RunAsync(task.Id, cancellationToken);
        }
    }
}

/// <summary>
/// Checks the tasks every 30 seconds
/// </summary>
public class ScheduleTaskBackgroundService : BackgroundService
{
    private readonly ScheduleTaskRunner _runner;
    private readonly ILogger<ScheduleTaskBackgroundService> _logger;

    public ScheduleTaskBackgroundService(ScheduleTaskRunner runner, ILogger<ScheduleTaskBackgroundService> logger)
    {
        _runner = runner;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken);
                await _runner.RunDueTasksAsync(stoppingToken);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Schedule task runner failed");
            }
        }
    }
}
