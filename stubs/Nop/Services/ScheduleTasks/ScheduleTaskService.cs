// Stand-in for the nopCommerce host: scheduled tasks over the ScheduleTask table.
using Nop.Core.Domain.ScheduleTasks;
using Nop.Data;

namespace Nop.Services.ScheduleTasks;

public partial class ScheduleTaskService : IScheduleTaskService
{
    private readonly IRepository<ScheduleTask> _taskRepository;

    public ScheduleTaskService(IRepository<ScheduleTask> taskRepository)
    {
        _taskRepository = taskRepository;
    }

    public virtual async Task<ScheduleTask> GetTaskByTypeAsync(string type)
    {
        if (string.IsNullOrWhiteSpace(type))
            return null;

        // This stub trims the type before matching, unlike nopCommerce, which compares it as
        // given.
        var typeName = type.Trim();
        return (await _taskRepository.GetAllAsync(query => query.Where(task => task.Type == typeName).OrderByDescending(task => task.Id)))
            .FirstOrDefault();
    }

    public virtual Task InsertTaskAsync(ScheduleTask task)
    {
        ArgumentNullException.ThrowIfNull(task);
        if (task.Enabled && !task.LastEnabledUtc.HasValue)
            task.LastEnabledUtc = DateTime.UtcNow;

        return _taskRepository.InsertAsync(task);
    }

    public virtual Task UpdateTaskAsync(ScheduleTask task) => _taskRepository.UpdateAsync(task);

    public virtual Task DeleteTaskAsync(ScheduleTask task) => _taskRepository.DeleteAsync(task);

    /// <summary>
    /// Gets the tasks (only the enabled ones unless showHidden), shortest interval first
    /// </summary>
    public virtual Task<IList<ScheduleTask>> GetAllTasksAsync(bool showHidden = false) =>
        _taskRepository.GetAllAsync(query => query
            .Where(task => showHidden || task.Enabled)
            .OrderBy(task => task.Seconds).ThenBy(task => task.Id));
}
