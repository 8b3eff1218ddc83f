using MelveVo.Plugin.Misc.EConomicIntegration.Domain;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// The outcome of uploading one order: the e-conomic document it ended with, or why it failed or
/// was skipped.
/// </summary>
public class EConomicUploadResult
{
    public enum UploadOutcome
    {
        Uploaded,
        AlreadyUploaded,
        Skipped,
        Failed
    }

    public UploadOutcome Outcome { get; set; }

    public int? DraftInvoiceNumber { get; set; }

    public int? BookedInvoiceNumber { get; set; }

    public string DocumentName { get; set; }

    public string InvoiceStatus { get; set; }

    public decimal InvoiceTotal { get; set; }

    public string ErrorMessage { get; set; }

    public string ErrorDetails { get; set; }

    /// <summary>The product number a failure concerns, if any.</summary>
    public string Sku { get; set; }

    /// <summary>The warnings of the upload, one per line, or null.</summary>
    public string Warnings { get; set; }

    /// <summary>The step that failed, or the log type of the upload.</summary>
    public EConomicLogType FailedStep { get; set; }

    public bool Retryable { get; set; }

    /// <summary>The run must stop for this store (connection problem, API limit reached).</summary>
    public bool StopRun { get; set; }
}
