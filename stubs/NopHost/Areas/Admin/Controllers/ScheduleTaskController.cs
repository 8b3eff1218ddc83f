// Stands in for the nopCommerce host: the admin list of scheduled tasks with "run now".
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Services.ScheduleTasks;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class ScheduleTaskController : BaseAdminController
{
    private readonly INotificationService _notificationService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ScheduleTaskRunner _scheduleTaskRunner;

    public ScheduleTaskController(INotificationService notificationService,
        IScheduleTaskService scheduleTaskService,
        ScheduleTaskRunner scheduleTaskRunner)
    {
        _notificationService = notificationService;
        _scheduleTaskService = scheduleTaskService;
        _scheduleTaskRunner = scheduleTaskRunner;
    }

    /// <summary>
    /// nopCommerce checks the schedule-task permission before listing or running tasks; this stub
    /// checks no permission.
    /// </summary>
    public async Task<IActionResult> List() => View(await _scheduleTaskService.GetAllTasksAsync(true));

    [HttpPost]
    public async Task<IActionResult> RunNow(int id)
    {
        var error = await _scheduleTaskRunner.RunAsync(id);
        if (error == null)
            _notificationService.SuccessNotification("The task has run");
        else
            _notificationService.ErrorNotification($"The task failed: {error.Message}");

        return RedirectToAction("List");
    }
}
