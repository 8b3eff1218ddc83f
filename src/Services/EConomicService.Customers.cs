/*
 * Resolves the accounting customer number that an order's invoice is booked against, returning
 * failures in the CustomerOutcome rather than throwing them. In shared mode it uses the configured
 * shared number or creates the shared customer. Otherwise it looks up the trimmed email first in
 * the static cache, keyed by agreement and lowercased email, and then through the API. It creates
 * the prepared customer only when no exact email match exists. A failure carries its error text,
 * details, a stop-run flag for connection problems and a retry time.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Sockets;
using System.Threading.Tasks;
using FluentMigrator.Infrastructure;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using MelveVo.Plugin.Misc.EConomicIntegration.Infrastructure.Cache;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Tax;
using Nop.Core.Domain.Vendors;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Stores;
using Nop.Services.Tax;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public partial class EConomicService
    {
		#region Methods

		/// <summary>
		/// Gets the customer number to use for the order, creating the customer when needed
		/// </summary>
		protected virtual async Task<CustomerOutcome> GetOrCreateCustomerAsync(EConomicIntegrationSettings settings, Order order,
			EConomicConnection connection, EConomicAgreementLists lists, EConomicInvoiceDraft draft)
		{
			var outcome = new CustomerOutcome();

			if (settings.CustomerMode == CustomerMode.SharedCustomer)
			{
				outcome.CustomerNumber = settings.SharedCustomerNumber;
				// A positive configured number is used as is; zero or negative means the shared
				// customer has to be created first.
				if (outcome.CustomerNumber > 0)
					return outcome;

				var (sharedNumber, sharedResponse) = await CreateSharedCustomerAsync(settings, order.StoreId, connection, lists, order.Id);
				if (sharedNumber <= 0)
				{
					outcome.Error = string.Concat("The shared customer could not be created: ", sharedResponse?.Error);
					outcome.Details = sharedResponse?.FormatDetails();
					// With a null response, StopRun is false, there is no retry time and the error
					// text ends after the colon.
					outcome.StopRun = sharedResponse?.IsConnectionProblem ?? false;
					outcome.RetryAtUtc = sharedResponse?.RetryAtUtc;
					return outcome;
				}

				outcome.CustomerNumber = sharedNumber;
				return outcome;
			}

			var email = draft.CustomerEmail?.Trim();
			var prepared = draft.NewCustomer;
			// This is checked before the email lookup, so a missing prepared customer fails even
			// when a matching customer might already exist.
			if (prepared == null)
			{
				outcome.Error = "No customer data was prepared for the invoice.";
				return outcome;
			}

			var agreementKey = EConomicHttpClient.GetAgreementKey(connection);
			CacheKey cacheKey = null;

			if (!string.IsNullOrWhiteSpace(email))
			{
				// Lowercasing makes the cache key ignore case, in line with the case-insensitive
				// email comparison below.
				outcome.CacheKey = email.ToLowerInvariant();
				cacheKey = _staticCacheManager.PrepareKeyForDefaultCache(EConomicCacheKeys.CustomerNumberCacheKey, agreementKey, outcome.CacheKey);

				var cachedNumber = await _staticCacheManager.GetAsync(cacheKey, default(string));
				// An absent or non-numeric cached value fails TryParse, so the code falls through
				// to the API lookup.
				if (int.TryParse(cachedNumber, out var customerNumber) && customerNumber > 0)
				{
					outcome.CustomerNumber = customerNumber;
					return outcome;
				}

				var found = await _apiClient.FindCustomersByEmailAsync(connection, email);
				if (!found.IsSuccess)
				{
					outcome.Error = found.Error;
					outcome.Details = found.FormatDetails();
					outcome.StopRun = found.IsConnectionProblem;
					outcome.RetryAtUtc = found.RetryAtUtc;
					return outcome;
				}

				// Only exact case-insensitive email matches are kept. Customers without a number
				// sort last through int.MaxValue, so for numbers 42, null and 7 the code picks 7.
				var existing = found.Data?.Collection?
					.Where(customer => string.Equals(customer.Email, email, StringComparison.OrdinalIgnoreCase))
					.OrderBy(customer => customer.CustomerNumber ?? int.MaxValue)
					.ThenBy(customer => customer.CustomerNumber)
					.FirstOrDefault();

				if (existing != null)
				{
					outcome.CustomerNumber = existing.CustomerNumber.Value;
					// The layout number stays 0 when the found customer has no layout.
					outcome.LayoutNumber = existing.Layout?.LayoutNumber ?? 0;
					await _staticCacheManager.SetAsync(cacheKey, outcome.CustomerNumber.ToString());
					return outcome;
				}
			}

			// Reached when there is no email or no exact match; the idempotency key is derived
			// from the order id.
			var response = await _apiClient.CreateCustomerAsync(connection, prepared, NewIdempotencyKey("customer", order.Id));
			if (response.IsSuccess && response.Data?.CustomerNumber > 0)
			{
				outcome.CustomerNumber = response.Data.CustomerNumber.Value;
				outcome.LayoutNumber = response.Data.Layout?.LayoutNumber ?? 0;

				// cacheKey is null when the email is blank, so customers created without an email
				// are not cached.
				if (cacheKey != null)
					await _staticCacheManager.SetAsync(cacheKey, outcome.CustomerNumber.ToString());

				await _logService.LogAsync(settings, order.StoreId, EConomicLogType.Customer, EConomicLogLevel.Success,
					$"Customer #{outcome.CustomerNumber} '{prepared.Name}' created for order #{order.CustomOrderNumber}",
					response.FormatDetails(), order.Id, null);

				return outcome;
			}

			// A successful response without a positive customer number also ends here and gets the
			// generic message when it has no error text.
			outcome.Error = response.Error ?? "The customer could not be created.";
			outcome.Details = response.FormatDetails();
			outcome.StopRun = response.IsConnectionProblem;
			outcome.RetryAtUtc = response.RetryAtUtc;
			return outcome;
		}

        #endregion
    }
}
