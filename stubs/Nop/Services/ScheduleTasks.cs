// Stands in for nopCommerce's Nop.Services.ScheduleTasks (schedule task contract and task records).
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

/// <summary>
/// A job run by the host's task runner
/// </summary>
public partial interface IScheduleTask
{
    Task ExecuteAsync();
}

public partial interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByIdAsync(int taskId);

    /// <summary>
    /// Gets a task by its type name ("Namespace.Class, Assembly")
    /// </summary>
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);
}

public partial class ScheduleTaskService : IScheduleTaskService
{
    protected readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public virtual async Task<ScheduleTask> GetTaskByIdAsync(int taskId)
    {
        return await _taskRepository.GetByIdAsync(taskId);
    }

    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        type = type.Trim();

        return await _taskRepository.Table.Where(task => task.Type == type).OrderByDescending(task => task.Id).FirstOrDefaultAsync();
    }

    public virtual async Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false)
    {
        return await _taskRepository.Table.Where(task => showHidden || task.Enabled).OrderByDescending(task => task.Seconds).ToListAsync();
    }

    public virtual async Task InsertTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);

        if (task.Enabled && !task.LastEnabledUtc.HasValue)
            task.LastEnabledUtc = DateTime.UtcNow;

        await _taskRepository.InsertAsync(task);
    }

    public virtual async Task UpdateTaskAsync(ScheduleTask task)
    {
        await _taskRepository.UpdateAsync(task);
    }

    public virtual async Task DeleteTaskAsync(ScheduleTask task)
    {
        await _taskRepository.DeleteAsync(task);
    }
}
