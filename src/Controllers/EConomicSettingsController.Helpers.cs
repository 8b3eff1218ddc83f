/*
 * Helpers for the settings controller: one turns an enum value into plain select items, one builds
 * the localized setup warnings shown for a connected agreement, and one shows the licence message
 * as an error notice. Each is marked NonAction, so MVC never routes a request to it.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Services;
using Nop.Web.Areas.Admin.Controllers;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Controllers;

public partial class EConomicSettingsController : BaseAdminController
{
    #region Helpers

    [NonAction]
    protected virtual async Task<IList<SelectListItem>> GetEnumSelectListAsync<TEnum>(TEnum value) where TEnum : struct, Enum
    {
        // The items are rebuilt from text and value alone, so any Selected flag the source items
        // carry is not copied.
        return (await value.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value)).ToList();
    }

    [NonAction]
    protected virtual async Task<IList<string>> PrepareWarningsAsync(bool isConnected, EConomicIntegrationSettings settings, EConomicAgreementLists lists, int storeScope)
    {
        var warnings = new List<string>();

        // Prefixes the key with "MelveVo.EConomicIntegration.Warnings." and fills the resource's
        // placeholders from args; "CurrencyMismatch" with "DKK" and "EUR" fills {0} and {1}.
        async Task AddWarningAsync(string key, params object[] args)
        {
            warnings.Add(string.Format(await _localizationService.GetResourceAsync("MelveVo.EConomicIntegration.Warnings." + key), args));
        }

        // An agreement that is not connected gets no warnings at all, not even the sandbox one.
        if (!isConnected)
            return warnings;

        if (settings.UseDemoAgreement)
            await AddWarningAsync("SandboxAgreement");

        var primaryCurrency = await _invoiceBuilder.GetPrimaryCurrencyCodeAsync();
        // The base currency from e-conomic is preferred and the saved one is the fallback. The
        // check ignores case and warns only when both currencies are known and differ.
        var baseCurrency = string.IsNullOrWhiteSpace(lists.BaseCurrency) ? settings.BaseCurrency : lists.BaseCurrency;

        if (!string.IsNullOrWhiteSpace(baseCurrency) && !string.IsNullOrWhiteSpace(primaryCurrency) && !string.Equals(baseCurrency, primaryCurrency, StringComparison.InvariantCultureIgnoreCase))
            await AddWarningAsync("CurrencyMismatch", baseCurrency, primaryCurrency);

        // The terms checks run only when e-conomic returned terms. The paid terms must resolve to
        // type paidInCash or prepaid, and the unpaid terms must not resolve to paidInCash.
        if (lists.PaymentTerms.Any())
        {
            var paidTermsType = EConomicInvoiceBuilder.ResolvePaymentTerms(settings.PaidPaymentTermsNumber, lists).Type;

            if (!string.Equals(paidTermsType, "paidInCash", StringComparison.InvariantCultureIgnoreCase) && !string.Equals(paidTermsType, "prepaid", StringComparison.InvariantCultureIgnoreCase))
                await AddWarningAsync("PaidPaymentTerms");

            if (string.Equals(EConomicInvoiceBuilder.ResolvePaymentTerms(settings.UnpaidPaymentTermsNumber, lists).Type, "paidInCash", StringComparison.InvariantCultureIgnoreCase))
                await AddWarningAsync("UnpaidPaymentTerms");
        }

        if (settings.LayoutNumber <= 0)
            await AddWarningAsync("NoLayout");

        var missingProducts = await _economicService.GetMissingProductsAsync(settings, storeScope);

        // Every missing product goes into one warning, joined with ", ".
        if (missingProducts.Any())
            await AddWarningAsync("MissingProducts", string.Join(", ", missingProducts));

        if (!settings.BookInvoices)
            await AddWarningAsync("InvoicesNotBooked");

        if (!settings.UseCountryVatZones)
            await AddWarningAsync("CountryVatZonesDisabled");

        return warnings;
    }

    [NonAction]
    protected virtual async Task NotifyAboutLicenceAsync()
    {
        // No notice is raised when the plug-in returns a null or empty message.
        var message = await _testDataPlugin.GetMessageAboutLicenceAsync();

        if (!string.IsNullOrEmpty(message))
            _notificationService.ErrorNotification(message);
    }

    #endregion
}
