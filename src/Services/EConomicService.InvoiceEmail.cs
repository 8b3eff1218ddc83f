/*
 * Sends an order's invoice PDF to the customer through the store's invoice email message template
 * and reports why it could not be sent. It resolves, in order, the store and template, the
 * recipient address, the language and the sending account, then builds message tokens and passes
 * everything to the workflow message service with the PDF attached. Each failure returns an error
 * text and a flag telling the caller whether retrying makes sense.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    /// <summary>
    /// The first template found under the fixed template name for the order's store is used.
    /// </summary>
    public async Task<(string Error, bool Retryable)> QueueInvoiceEmailAsync(Order order, EConomicOrderSync record, string pdfPath, string fileName)
    {
        var store = await _storeService.GetStoreByIdAsync(order.StoreId);
        var templates = await _messageTemplateService.GetMessageTemplatesByNameAsync(EConomicDefaults.InvoiceEmailTemplateName, order.StoreId);
        var template = templates.FirstOrDefault();

        // A missing template is reported as retryable (true), as are an inactive template and a
        // missing email account below.
        if (template == null)
            return ($"No matching message template found: '{EConomicDefaults.InvoiceEmailTemplateName}'.", true);

        if (template.IsActive == false)
            return ($"Message template '{EConomicDefaults.InvoiceEmailTemplateName}' is not active.", true);

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        var to = billingAddress?.Email;

        // Falls back to the customer's account email only when the billing address has no email.
        if (string.IsNullOrWhiteSpace(to))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            to = customer?.Email;
        }

        // A missing recipient is the only failure returned as not retryable (false).
        if (string.IsNullOrWhiteSpace(to))
            return ("No destination email found (order/billing/customer).", false);

        var language = await _languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
        // An unknown or unpublished customer language is replaced by the store's first language;
        // with no language at all, languageId becomes 0.
        if (language is null || language.Published == false)
            language = (await _languageService.GetAllLanguagesAsync(storeId: order.StoreId)).FirstOrDefault();
        var languageId = language?.Id ?? 0;

        var emailAccountId = await _localizationService.GetLocalizedAsync(template, x => x.EmailAccountId, languageId, true, true);
        var emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(emailAccountId);
        // The account comes from the template's localized setting, then the default account
        // setting, then the first account that exists.
        if (emailAccount == null)
        {
            emailAccount = await _emailAccountService.GetEmailAccountByIdAsync(_emailAccountSettings.DefaultEmailAccountId);
            if (emailAccount == null)
                emailAccount = (await _emailAccountService.GetAllEmailAccountsAsync()).FirstOrDefault();
        }

        if (emailAccount == null)
            return ("No email account configured.", true);

        var replaceTokens = new List<Token>();
        await _messageTokenProvider.AddStoreTokensAsync(replaceTokens, store, emailAccount, languageId);
        await _messageTokenProvider.AddOrderTokensAsync(replaceTokens, order, languageId);
        await _messageTokenProvider.AddCustomerTokensAsync(replaceTokens, order.CustomerId);

        // An order without a booked number gets an empty invoice number, and the total is
        // formatted invariantly, e.g. 1234.5 becomes "1234.50".
        replaceTokens.Add(new Token("EConomic.Invoice.Number", record.BookedInvoiceNumber?.ToString(CultureInfo.InvariantCulture) ?? string.Empty));
        replaceTokens.Add(new Token("EConomic.Invoice.GrossTotal", record.InvoiceTotal.ToString("0.00", CultureInfo.InvariantCulture)));

        // With both names null the result is " " trimmed to an empty name.
        var toName = (billingAddress?.FirstName + " " + billingAddress?.LastName).Trim();

        await _workflowMessageService.SendNotificationAsync(
                messageTemplate: template,
                emailAccount: emailAccount,
                languageId: languageId,
                tokens: replaceTokens,
                toEmailAddress: to,
                toName: toName,
                attachmentFilePath: pdfPath,
                attachmentFileName: fileName);

        // A null error means the notification was handed off.
        return (null, false);
    }
}
