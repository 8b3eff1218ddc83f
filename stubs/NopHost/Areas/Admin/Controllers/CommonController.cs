// Stands in for the nopCommerce host: the admin system-warnings page, which asks every consumer of SystemWarningCreatedEvent.
using Microsoft.AspNetCore.Mvc;
using Nop.Core.Events;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Areas.Admin.Models.Common;

namespace NopHost.Areas.Admin.Controllers;

public class CommonController : BaseAdminController
{
    private readonly IEventPublisher _eventPublisher;

    public CommonController(IEventPublisher eventPublisher)
    {
        _eventPublisher = eventPublisher;
    }

    public async Task<IActionResult> Warnings()
    {
        // nopCommerce runs its own system checks here; this stub adds just one passing line.
        var warnings = new List<SystemWarningModel>
        {
            new() { Level = SystemWarningLevel.Pass, Text = "The host is running" }
        };

        var warningEvent = new SystemWarningCreatedEvent();
        await _eventPublisher.PublishAsync(warningEvent);
        warnings.AddRange(warningEvent.SystemWarnings);

        return View(warnings);
    }
}
