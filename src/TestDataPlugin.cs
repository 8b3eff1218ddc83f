/*
 * Plugin entry point for nopCommerce. Install saves default settings, installs locale resources,
 * adds a scheduled task and an invoice email template when they are missing, and adds three
 * permissions; uninstall removes the same things. Every admin widget zone it names renders the
 * same view component. Licence queries post the serial number and store address to the configured
 * licence server. The answers go into a static dictionary shared by all instances, and messages
 * from non-registered answers are collected per instance for HasErrors and GetErrors.
 */
using System.Net.Http.Json;
using MelveVo.Plugin.Misc.EConomicIntegration.Components;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Plugins;
using Nop.Services.Security;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Misc.EConomicIntegration;

/// <summary>
/// The plug-in: install and uninstall, configuration page, widget zones of the order pages, and the licence.
/// </summary>
public class TestDataPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
{
    #region Fields

    /// <summary>Base address of the licence server; the host's configuration sets it (key "EConomic:LicenseServer").</summary>
    public static string LicenseServerUrl { get; set; }

    /// <summary>
    /// Keyed by "status|serial|store address", shared across instances and guarded by locking on
    /// the dictionary itself. Every action stores its answer under the status key, so after a
    /// register or trial call the next status query returns that answer without a request.
    /// </summary>
    private static readonly Dictionary<string, (LicenseStatus Status, DateTime? TrialEnd, string Message)> _answers = new();

    /// <summary>
    /// Install and uninstall both loop over this one list, so the permissions added and removed
    /// always match.
    /// </summary>
    private static readonly (string SystemName, string Name)[] _permissions =
    [
        (EConomicDefaults.ExportInvoicesPermission, "e-conomic. Export invoices"),
        (EConomicDefaults.ManageIntegrationPermission, "e-conomic. Manage integration"),
        (EConomicDefaults.ManageLogsPermission, "e-conomic. Manage logs")
    ];

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly IMessageTemplateService _messageTemplateService;
    private readonly IPermissionService _permissionService;
    private readonly IScheduleTaskService _scheduleTaskService;
    private readonly ISettingService _settingService;
    private readonly IWebHelper _webHelper;
    /// <summary>
    /// Per instance: each answer that is not Registered and has a message adds one entry.
    /// </summary>
    private readonly List<string> _errors = new();
    /// <summary>
    /// Set only by a successful trial renewal.
    /// </summary>
    private string _result;

    #endregion

    #region Ctor

    public TestDataPlugin(IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        IMessageTemplateService messageTemplateService,
        IPermissionService permissionService,
        IScheduleTaskService scheduleTaskService,
        ISettingService settingService,
        IWebHelper webHelper)
    {
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _messageTemplateService = messageTemplateService;
        _permissionService = permissionService;
        _scheduleTaskService = scheduleTaskService;
        _settingService = settingService;
        _webHelper = webHelper;
    }

    #endregion

    #region Plug-in

    public override string GetConfigurationPageUrl()
    {
        return $"{_webHelper.GetStoreLocation()}Admin/EConomicSettings/Configure";
    }

    public bool HideInWidgetList => true;

    public Task<IList<string>> GetWidgetZonesAsync()
    {
        return Task.FromResult<IList<string>>(new List<string>
        {
            AdminWidgetZones.OrderListButtons,
            AdminWidgetZones.OrderDetailsButtons,
            AdminWidgetZones.OrderDetailsBlock
        });
    }

    /// <summary>
    /// The zone is not used here; each zone gets the same component.
    /// </summary>
    public Type GetWidgetViewComponent(string widgetZone)
    {
        return typeof(EConomicViewComponent);
    }

    public override async Task InstallAsync()
    {
        await _settingService.SaveSettingAsync(new EConomicIntegrationSettings
        {
            ExportTrigger = ExportTrigger.OrderPaid,
            ExportFromDateUtc = DateTime.UtcNow.Date,
            SkipZeroTotalOrders = true,
            MaxUploadAttempts = 5,
            BookInvoices = true,
            CustomerMode = CustomerMode.PerCustomer,
            ProductNumberGoods = EConomicDefaults.DefaultProductNumberGoods,
            ProductNumberGoodsNoVat = EConomicDefaults.DefaultProductNumberGoodsNoVat,
            ProductNumberShipping = EConomicDefaults.DefaultProductNumberShipping,
            ProductNumberPaymentFee = EConomicDefaults.DefaultProductNumberPaymentFee,
            ProductNumberGiftCard = EConomicDefaults.DefaultProductNumberGiftCard,
            ProductNumberRounding = EConomicDefaults.DefaultProductNumberRounding,
            UseCountryVatZones = true,
            SyncRefunds = true,
            BookCreditNotes = true,
            LogMode = IntegrationLogMode.All,
            LogRetentionDays = 30,
            SerialNumber = string.Empty,
            Version = PluginLog.ReleaseVersion
        });

        await InstallLocaleResources.InstallAsync();

        // The guard keeps a reinstall from adding a second task. The task runs every 300 seconds
        // and keeps running after errors.
        if (await _scheduleTaskService.GetTaskByTypeAsync(EConomicDefaults.TaskType) == null)
        {
            await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
            {
                Name = EConomicDefaults.TaskName,
                Type = EConomicDefaults.TaskType,
                Seconds = 300,
                Enabled = true,
                LastEnabledUtc = DateTime.UtcNow,
                StopOnError = false
            });
        }

        // The template is added only when no template with this name exists, so an edited template
        // survives a reinstall.
        if (!(await _messageTemplateService.GetMessageTemplatesByNameAsync(EConomicDefaults.InvoiceEmailTemplateName)).Any())
        {
            await _messageTemplateService.InsertMessageTemplateAsync(new MessageTemplate
            {
                Name = EConomicDefaults.InvoiceEmailTemplateName,
                Subject = "%Store.Name%. Invoice for order #%Order.OrderNumber%",
                Body = "<p>Hello %Order.CustomerFullName%,</p><p>Thank you for your order #%Order.OrderNumber%. Your invoice %EConomic.Invoice.Number% of %EConomic.Invoice.GrossTotal% is attached.</p><p>%Store.Name%</p>",
                IsActive = true
            });
        }

        foreach (var (systemName, name) in _permissions)
            await _permissionService.InsertPermissionsAsync(systemName, name, "e-conomic");

        await base.InstallAsync();
    }

    public override async Task UninstallAsync()
    {
        await _settingService.DeleteSettingAsync<EConomicIntegrationSettings>();
        foreach (var key in InstallLocaleResources.Resources.Keys)
            await _localizationService.DeleteLocaleResourcesAsync(key);

        // Only the task of this type is removed; a missing task is ignored.
        var task = await _scheduleTaskService.GetTaskByTypeAsync(EConomicDefaults.TaskType);
        if (task != null)
            await _scheduleTaskService.DeleteTaskAsync(task);

        foreach (var template in await _messageTemplateService.GetMessageTemplatesByNameAsync(EConomicDefaults.InvoiceEmailTemplateName))
            await _messageTemplateService.DeleteMessageTemplateAsync(template);

        foreach (var (systemName, _) in _permissions)
            await _permissionService.DeletePermissionAsync(systemName);

        await base.UninstallAsync();
    }

    #endregion

    #region Licence

    /// <summary>The licence status of this shop, as the licence server last answered it.</summary>
    public async Task<LicenseStatus> GetLicenseStatusAsync()
    {
        return (await AskAsync("status")).Status;
    }

    /// <summary>The message to show about the licence, or null when the licence is in order.</summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var answer = await AskAsync("status");

        // An unregistered licence shows the trial text only while TrialEnd lies ahead. With a null
        // TrialEnd the comparison is false, so the "not registered" text is used. Trim drops the
        // trailing space when the message is empty.
        return answer.Status switch
        {
            LicenseStatus.Registered or LicenseStatus.Development => null,
            LicenseStatus.Unregistered when answer.TrialEnd > DateTime.UtcNow =>
                $"Trial period until {answer.TrialEnd:yyyy-MM-dd}. {answer.Message}".Trim(),
            LicenseStatus.Unregistered => $"The plug-in is not registered. {answer.Message}".Trim(),
            LicenseStatus.TrialExpired => $"The trial period has expired. {answer.Message}".Trim(),
            LicenseStatus.Expired => $"The licence has expired. {answer.Message}".Trim(),
            _ => $"The licence is not valid ({answer.Status}). {answer.Message}".Trim()
        };
    }

    /// <summary>The store address the licence is bound to.</summary>
    public Task<string> GetStoreUrlAsync()
    {
        return Task.FromResult(_webHelper.GetStoreLocation());
    }

    /// <summary>The end of the trial period as last answered, or an empty string when no trial was granted.</summary>
    public string GetTrialPeriodEnd()
    {
        // Takes the first trial end found among all cached answers, whatever their serial or store
        // address, formatted as yyyy-MM-dd.
        lock (_answers)
            return _answers.Values.Select(a => a.TrialEnd).FirstOrDefault(d => d.HasValue)?.ToString("yyyy-MM-dd") ?? string.Empty;
    }

    /// <summary>Registers the saved serial number with the licence server.</summary>
    public async Task RefreshRegisterAsync()
    {
        // Clearing first means no earlier status answer survives. The register answer then
        // replaces the status entry.
        lock (_answers)
            _answers.Clear();

        await AskAsync("register");
    }

    /// <summary>Asks the licence server for a (longer) trial period.</summary>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        var answer = await AskAsync("trial");
        // No trial end, or one that is not in the future, counts as a failed renewal and leaves
        // _result unchanged.
        if (answer.TrialEnd is not { } trialEnd || trialEnd <= DateTime.UtcNow)
            return false;

        _result = $"Trial period until {trialEnd:yyyy-MM-dd}.";
        return true;
    }

    public bool HasErrors() => _errors.Any();

    public IList<string> GetErrors() => _errors;

    public string Result() => _result;

    private async Task<(LicenseStatus Status, DateTime? TrialEnd, string Message)> AskAsync(string action)
    {
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>();
        // A missing serial becomes empty, which makes a refused answer Unregistered rather than
        // BadSerialNumber.
        var serialNumber = settings.SerialNumber?.Trim() ?? string.Empty;
        var storeUrl = _webHelper.GetStoreLocation();
        var cacheKey = $"{action}|{serialNumber}|{storeUrl}";

        lock (_answers)
        {
            // Only status queries are served from the cache; register and trial always go to the
            // server.
            if (action == "status" && _answers.TryGetValue(cacheKey, out var known))
                return known;
        }

        // The fallback status for every failure, whether a refusal, an unreadable answer or an
        // exception.
        var refused = string.IsNullOrEmpty(serialNumber) ? LicenseStatus.Unregistered : LicenseStatus.BadSerialNumber;
        (LicenseStatus Status, DateTime? TrialEnd, string Message) answer;
        try
        {
            // Thrown on purpose so that a missing server address takes the same refused path as a
            // network failure.
            if (string.IsNullOrWhiteSpace(LicenseServerUrl))
                throw new InvalidOperationException("No licence server is configured.");

            var client = _httpClientFactory.CreateClient(nameof(TestDataPlugin));
            using var response = await client.PostAsJsonAsync($"{LicenseServerUrl.TrimEnd('/')}/licence/{action}", new
            {
                systemName = PluginLog.SystemName,
                version = PluginLog.ReleaseVersion,
                serialNumber,
                storeUrl
            });
            // A body that is not JSON throws here and is turned into a refused answer in the
            // catch.
            var body = await response.Content.ReadFromJsonAsync<LicenceAnswer>();

            // The server's status is accepted only with a success code, a body, and a number that
            // is a defined LicenseStatus; otherwise the refused status is used with the server's
            // message or the HTTP code.
            answer = response.IsSuccessStatusCode && body != null && Enum.IsDefined(typeof(LicenseStatus), body.Status)
                ? ((LicenseStatus)body.Status, body.TrialEnd, body.Message)
                : (refused, null, body?.Message ?? $"The licence server refused the request ({(int)response.StatusCode}).");
        }
        catch (Exception exception)
        {
            answer = (refused, null, $"The licence server could not be asked: {exception.Message}");
        }

        if (answer.Status != LicenseStatus.Registered && !string.IsNullOrEmpty(answer.Message))
            _errors.Add(answer.Message);

        // Failed answers are cached too, so until the cache is cleared, status queries for this
        // serial and address keep returning the refusal without another request.
        lock (_answers)
            _answers[$"status|{serialNumber}|{storeUrl}"] = answer;

        return answer;
    }

    /// <summary>
    /// Status is read as an int so that unknown numbers can be rejected with Enum.IsDefined before
    /// the cast.
    /// </summary>
    private class LicenceAnswer
    {
        public int Status { get; set; }
        public DateTime? TrialEnd { get; set; }
        public string Message { get; set; }
    }

    #endregion
}
