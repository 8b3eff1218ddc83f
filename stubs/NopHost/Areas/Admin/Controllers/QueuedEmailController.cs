// Stands in for the nopCommerce host: the admin list of queued e-mails.
using Microsoft.AspNetCore.Mvc;
using Nop.Services.Messages;
using Nop.Web.Areas.Admin.Controllers;

namespace NopHost.Areas.Admin.Controllers;

public class QueuedEmailController : BaseAdminController
{
    private readonly IQueuedEmailService _queuedEmailService;

    public QueuedEmailController(IQueuedEmailService queuedEmailService)
    {
        _queuedEmailService = queuedEmailService;
    }

    public async Task<IActionResult> List() => View(await _queuedEmailService.SearchEmailsAsync());
}
