using System.Collections.Generic;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Tallies of one export run: the queued orders it processed and how they ended, the documents
/// sent, the refunds sent, the orders marked as paid, and the errors that stopped a store.
/// </summary>
public class EConomicRunResult
{
    /// <summary>Another run held a store's lock, so that store was not processed.</summary>
    public bool IsBusy { get; set; }

    public int Processed { get; set; }

    public int Succeeded { get; set; }

    public int Failed { get; set; }

    public int Skipped { get; set; }

    public int DocumentsSent { get; set; }

    public int RefundsCreated { get; set; }

    public int RefundsFailed { get; set; }

    public int OrdersMarkedPaid { get; set; }

    /// <summary>One entry per store whose run was stopped, prefixed with the store name.</summary>
    public IList<string> Errors { get; } = new List<string>();
}
