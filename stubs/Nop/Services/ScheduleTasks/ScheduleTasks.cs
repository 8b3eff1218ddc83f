// Stand-in for the nopCommerce host: scheduled tasks, written from the plug-in's calls and the host's needs.
using Nop.Core.Domain.ScheduleTasks;

namespace Nop.Services.ScheduleTasks;

/// <summary>
/// A task the host runs by its interval; the stored ScheduleTask.Type names the implementing class
/// </summary>
public partial interface IScheduleTask
{
    Task ExecuteAsync();
}

public partial interface IScheduleTaskService
{
    Task<ScheduleTask> GetTaskByTypeAsync(string type);

    Task InsertTaskAsync(ScheduleTask task);

    Task UpdateTaskAsync(ScheduleTask task);

    Task DeleteTaskAsync(ScheduleTask task);

    Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false);
}
