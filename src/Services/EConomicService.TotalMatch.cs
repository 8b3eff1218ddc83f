/*
 * Two helpers support the invoice upload. CreateSharedCustomerAsync creates the shared customer in
 * e-conomic with an idempotency key derived from keyId. On success it saves the number into the
 * settings and clears the setting cache; otherwise it returns 0 together with the response.
 * EnsureTotalMatchAsync compares a created draft's gross amount with the expected total. When the
 * difference is small enough and the draft has a number, it moves the difference into a rounding
 * line and rewrites the draft.
 */
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Services;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Orders;
using Nop.Web.Framework.Mvc.Routing;
using System;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService : IEConomicService
    {
        /// <summary>
        /// Creates the shared customer in e-conomic and stores its number in the settings
        /// </summary>
        /// <returns>Created shared customer number (the invoices end up here)</returns>
        private async Task<(int, EConomicResponse<EConomicCustomer>)> CreateSharedCustomerAsync(
            EConomicIntegrationSettings settings, int storeId,
            EConomicConnection connection, EConomicAgreementLists lists, int keyId)
        {
            var currency = await _documentBuilder.GetPrimaryCurrencyCodeAsync();
            var customer = _documentBuilder.BuildSharedCustomer(settings, lists, currency);

            var res = await _apiClient.CreateCustomerAsync(
                connection, customer, NewIdempotencyKey("shared-customer", keyId));

            // A failed call or a missing or non-positive number returns 0 plus the response, so
            // the caller can report the error.
            if (!res.IsSuccess || res.Data?.CustomerNumber is not > 0)
                return (0, res);

            var customerNumber = res.Data.CustomerNumber.Value;
            settings.SharedCustomerNumber = customerNumber;

            // The number is saved at the scope returned by EffectiveStoreScopeAsync, which may
            // differ from storeId. The setting cache is then cleared so the next load sees the
            // number.
            var connStoreId = await EffectiveStoreScopeAsync(settings, storeId);
            await _settingService.SaveSettingAsync(settings, x => x.SharedCustomerNumber,
                connStoreId, false);
            await _settingService.ClearCacheAsync();

            await _logService.LogAsync(settings, storeId, EConomicLogType.Customer, EConomicLogLevel.Success,
                $"Created e-conomic shared customer #{customerNumber} ({customer.Name}) in agreement {connection.AgreementNumber}",
                res.FormatDetails(), 0, null);

            return (customerNumber, res);
        }

        /// <summary>
        /// Compares the gross total of a freshly created draft invoice with the expected total.
        /// A difference of at most 1.00 is moved to a rounding line (adjusted or added) and the
        /// draft is updated.
        /// </summary>
        /// <returns>Whether the totals match, the resulting gross total, a message and response details</returns>
        private async Task<(bool Match, decimal Gross, string Warning, string Details)> EnsureTotalMatchAsync(
            EConomicConnection connection, EConomicInvoiceDraft draft, EConomicDraftInvoice created,
            int unitNumber, EConomicIntegrationSettings settings)
        {
            // A missing gross amount counts as 0, so the difference becomes the whole expected
            // total. Example: expected 100.00 and placed 99.98 give a difference of 0.02.
            var placed = created.GrossAmount ?? 0m;
            var diff = draft.ExpectedTotal - placed;

            if (diff == 0m)
                return (true, placed, null, null);

            // Only differences within MaxAdjustment are fixed, and only when the draft has a
            // number to update.
            var canFix = Math.Abs(diff) <= EConomicDefaults.MaxAdjustment
                && created.DraftInvoiceNumber != null;

            if (!canFix)
                return (false, placed, null, null);

            // Adjust the dedicated rounding line (or add one) to reach the exact total.
            if (draft.RoundingLine != null)
                draft.RoundingLine.UnitNetPrice = (draft.RoundingLine.UnitNetPrice ?? 0m) + diff;
            else
            {
                draft.RoundingLine = new EConomicInvoiceLine
                {
                    Description = EConomicDocumentTexts.Get(draft.Language, "RoundingLine"),
                    Quantity = 1m,
                    UnitNetPrice = diff,
                    DiscountPercentage = 0m,
                    Unit = unitNumber > 0 ? new EConomicUnitReference { UnitNumber = unitNumber } : null,
                    Product = new EConomicProductReference
                    {
                        ProductNumber = string.IsNullOrWhiteSpace(settings.ProductNumberRounding)
                            ? EConomicDefaults.DefaultProductNumberRounding
                            : settings.ProductNumberRounding.Trim()
                    }
                };
                draft.Invoice.Lines.Add(draft.RoundingLine);
                // Renumbers the lines after appending, so the new rounding line gets the next line
                // number.
                EConomicInvoiceBuilder.NumberLines(draft.Invoice.Lines);
            }

            // The whole invoice, including the changed rounding line, is sent back to the draft.
            var upd = await _apiClient.UpdateDraftInvoiceAsync(connection, created.DraftInvoiceNumber!.Value,
                draft.Invoice);

            // If the write fails, the result reports no match and the placed amount, with the
            // error as a warning.
            if (!upd.IsSuccess)
                return (false, placed,
                    $"Rounding-line adjustment could not be written (difference {diff:0.00}): {upd.Error}",
                    upd.FormatDetails());

            // A response without a gross amount falls back to the placed amount. A match requires
            // the new gross to equal the expected total exactly.
            var gross = upd.Data?.GrossAmount ?? placed;

            return (gross == draft.ExpectedTotal, gross,
                $"Total adjusted by rounding: placed {placed:0.00}, expected {draft.ExpectedTotal:0.00}, difference {diff:0.00} moved to the rounding line",
                upd.FormatDetails());
        }
    }
}
