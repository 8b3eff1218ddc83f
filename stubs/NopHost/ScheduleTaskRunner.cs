// Stands in for the nopCommerce host: the scheduled-task runner (runs enabled tasks by their interval, and "run now").
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.ScheduleTasks;

namespace NopHost;

/// <summary>
/// Every few seconds runs the enabled tasks whose interval has passed since their last start
/// </summary>
public class ScheduleTaskRunner : BackgroundService
{
    private static readonly TimeSpan _checkInterval = TimeSpan.FromSeconds(5);
    private readonly IServiceScopeFactory _scopeFactory;
    private readonly DateTime _startedUtc = DateTime.UtcNow;
    private readonly HashSet<int> _running = new();

    public ScheduleTaskRunner(IServiceScopeFactory scopeFactory)
    {
        _scopeFactory = scopeFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await Task.Delay(_checkInterval, stoppingToken);
                await RunDueTasksAsync();
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
            }
        }
    }

    /// <summary>
    /// Runs the enabled tasks that are due
    /// </summary>
    public async Task RunDueTasksAsync()
    {
        IList<ScheduleTask> tasks;
        using (var scope = _scopeFactory.CreateScope())
            tasks = await scope.ServiceProvider.GetRequiredService<IScheduleTaskService>().GetAllTasksAsync();

        var now = DateTime.UtcNow;
        foreach (var task in tasks.Where(task => task.Enabled && task.Seconds > 0))
        {
            var since = task.LastStartUtc ?? (task.LastEnabledUtc > _startedUtc ? task.LastEnabledUtc.Value : _startedUtc);
            if (now - since >= TimeSpan.FromSeconds(task.Seconds))
                await RunAsync(task.Id);
        }
    }

    /// <summary>
    /// Runs one task now: creates its class (named by ScheduleTask.Type) in a new scope and executes it;
    /// returns the error, or null when it succeeded (or was already running)
    /// </summary>
    public async Task<Exception> RunAsync(int taskId)
    {
        lock (_running)
        {
            if (!_running.Add(taskId))
                return null;
        }

        try
        {
            using var scope = _scopeFactory.CreateScope();
            var taskService = scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
            var task = (await taskService.GetAllTasksAsync(true)).FirstOrDefault(task => task.Id == taskId);
            if (task == null)
                return null;

            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);

            Exception error = null;
            try
            {
                var type = FindType(task.Type) ?? throw new InvalidOperationException($"Task type '{task.Type}' is not found");
                var instance = (IScheduleTask)ActivatorUtilities.GetServiceOrCreateInstance(scope.ServiceProvider, type);
                await instance.ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                error = exception;
                if (task.StopOnError)
                    task.Enabled = false;

                await scope.ServiceProvider.GetRequiredService<Nop.Services.Logging.ILogger>()
                    .ErrorAsync($"Error while running the '{task.Name}' schedule task. {exception.Message}", exception);
            }

            task.LastEndUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            return error;
        }
        finally
        {
            lock (_running)
                _running.Remove(taskId);
        }
    }

    /// <summary>
    /// Finds a type by its name ("Namespace.Class" or "Namespace.Class, Assembly") in the loaded assemblies
    /// </summary>
    private static Type FindType(string typeName)
    {
        if (string.IsNullOrEmpty(typeName))
            return null;

        var name = typeName.Split(',')[0].Trim();
        return Type.GetType(typeName, false)
            ?? AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => !assembly.IsDynamic)
                .Select(assembly => assembly.GetType(name, false))
                .FirstOrDefault(type => type != null);
    }
}
