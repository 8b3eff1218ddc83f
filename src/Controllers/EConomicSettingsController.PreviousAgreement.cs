using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Core;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Models;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Media;
using Nop.Services.Messages;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Models.Extensions;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers;

/// <summary>
/// Admin controller for the e-conomic plugin settings and tools
/// </summary>
public partial class EConomicSettingsController : BaseAdminController
{
    #region Methods

    /// <summary>
    /// Run the connection handshake with the configured settings and surface the result
    /// </summary>
    /// <param name="storeScope">Store scope</param>
    /// <param name="previousAgreementNumber">Previous agreement number</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    private async Task CleanupPreviousAgreementAsync(int storeScope, int previousAgreementNumber)
    {
        var (self, error) = await _economicService.TestConnectionAsync(storeScope, previousAgreementNumber);

        if (self != null)
            _notificationService.SuccessNotification(string.Format(
                await _localizationService.GetResourceAsync(LocalizationKeys.Admin.TestConnectionSucceeded),
                self.Company?.Name,
                self.AgreementNumber,
                string.IsNullOrWhiteSpace(self.Settings?.BaseCurrency) ? "-" : self.Settings.BaseCurrency),
                true);
        else
            _notificationService.ErrorNotification(string.Format(await _localizationService.GetResourceAsync(LocalizationKeys.Admin.TestConnectionFailed),
                error), true);
    }

    #endregion
}
