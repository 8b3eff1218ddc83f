/*
 * Declares the result holders that other parts of the partial EConomicService pass around: a
 * customer outcome and a document lookup, each carrying an error, details, a stop-run flag and a
 * retry time. DocumentLookup.Fail copies those failure fields from an EConomicResponse and returns
 * the same instance, so a caller can fail and return in one expression. AddIfError collects a
 * response's error text into agreement lists.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Helpers;
using Nop.Services.Messages;
using Nop.Services.Logging;
using Nop.Services.Media;
using Nop.Services.Orders;
using Nop.Services.Tax;
using System.IO;


namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public partial class EConomicService : IEConomicService
{
    // Make sure the items are not sent twice 
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<int, SemaphoreSlim> _orderSyncLocks = new();

    protected class CustomerOutcome
    {
        public int CustomerNumber { get; set; }

        public int LayoutNumber { get; set; }

        public string Error { get; set; }
        public string Details { get; set; }

        public bool StopRun { get; set; }

        public DateTime? RetryAtUtc { get; set; }

        public string CacheKey { get; set; }
    }

    protected class DocumentLookup
    {
        public EConomicBookedInvoice Booked { get; set; }

        public EConomicDraftInvoice Draft { get; set; }
        public string Error { get; set; }
        public string Details { get; set; }
        public bool StopRun { get; set; }
        public DateTime? RetryAtUtc { get; set; }
        public string Warning { get; set; }

        /// <summary>
        /// Overwrites all four failure fields, including setting StopRun back to false when the
        /// response is not a connection problem; Booked, Draft and Warning are left as they were.
        /// </summary>
        public DocumentLookup Fail<TResult>(EConomicResponse<TResult> response)
        {
            Error = response.Error;
            Details = response.FormatDetails();
            StopRun = response.IsConnectionProblem;
            RetryAtUtc = response.RetryAtUtc;
            return this;
        }
    }

    private static void AddIfError<T>(EConomicResponse<T> response, EConomicAgreementLists lists)
    {
        // A null response, a success, or a failure with blank error text adds nothing.
        if (response != null && !response.IsSuccess && !string.IsNullOrWhiteSpace(response.Error))
            lists.Errors.Add(response.Error);
    }
}
