using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Text;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

public class EConomicResponse<TResult>
{
    // --- Outcome ----------------------------------------------------------

    public bool IsSuccess { get; set; }
    public int StatusCode { get; set; }

    // --- Request fingerprint (audit trail) --------------------------------

    public string Method { get; set; }
    public string Url { get; set; }
    public string IdempotencyKey { get; set; }
    public string RequestBody { get; set; }

    // --- Payload ----------------------------------------------------------

    public string Body { get; set; }
    public TResult Data { get; set; }
    public string Error { get; set; }
    /// <summary>Textual e-conomic reason such as "equity is restricted" (authorization errors).</summary>
    public string ErrorCode { get; set; }

    // --- Classification ---------------------------------------------------

    public bool IsValidationError { get; set; }
    public bool IsAuthorizationError { get; set; }
    public bool IsDemoRefusal { get; set; }
    public bool IsNotFound { get; set; }
    public bool IsTimeout { get; set; }

    /// <summary>An idempotent write whose outcome is unknown – reconciliation required.</summary>
    public bool IsUncertain { get; set; }

    public bool IsRateLimited { get; set; }
    public DateTime? RetryAtUtc { get; set; }
    public bool IsResultFromCache { get; set; }
    /// <summary>Raw "X-EconomicApi-RateLimiting: remaining=…" header value.</summary>
    public string RateLimiting { get; set; }
    public string CallCost { get; set; }

    /// <summary>Body could not be completely retrieved from the server.</summary>
    public bool IsIncomplete { get; set; }

    /// <summary>401 / 429 – a connection problem that affects every API call. Which call is the
    /// real error is independent of this and reported by the caller's exception.</summary>
    public bool IsConnectionProblem => IsAuthorizationError || IsRateLimited;

    /// <summary>Wall-clock duration of the call in milliseconds (approximate for cache hits).</summary>
    public int DurationMs { get; set; }

    // --------------------------------------------------------------------

    /// <summary>Copies the base fields onto a derived response (e.g. error response to plain response).</summary>
    public EConomicResponse<TOther> CopyTo<TOther>(EConomicResponse<TOther> target)
    {
        target.IsSuccess = IsSuccess;
        target.StatusCode = StatusCode;
        target.Method = Method;
        target.Url = Url;
        target.IdempotencyKey = IdempotencyKey;
        target.RequestBody = RequestBody;
        target.Body = Body;
        target.Error = Error;
        target.ErrorCode = ErrorCode;
        target.IsValidationError = IsValidationError;
        target.IsAuthorizationError = IsAuthorizationError;
        target.IsDemoRefusal = IsDemoRefusal;
        target.IsNotFound = IsNotFound;
        target.IsTimeout = IsTimeout;
        target.IsUncertain = IsUncertain;
        target.IsRateLimited = IsRateLimited;
        target.RetryAtUtc = RetryAtUtc;
        target.IsResultFromCache = IsResultFromCache;
        target.RateLimiting = RateLimiting;
        target.CallCost = CallCost;
        target.IsIncomplete = IsIncomplete;
        target.DurationMs = DurationMs;

        return target;
    }

    /// <summary>Human readable audit fragment; raw JSON is formatted, never sanitized.</summary>
    public string FormatDetails()
    {
        var sb = new StringBuilder();

        sb.AppendLine($"{Method} {Url}");
        if (!string.IsNullOrEmpty(IdempotencyKey))
            sb.AppendLine($"Idempotency-Key: {IdempotencyKey}");

        if (!string.IsNullOrEmpty(RequestBody))
        {
            sb.AppendLine("--- request ---");
            sb.AppendLine(FormatJson(RequestBody));
        }

        sb.AppendLine();
        sb.AppendLine($"Status {StatusCode} after {DurationMs} ms" + (IsResultFromCache ? " (from cache)" : string.Empty));

        if (!string.IsNullOrEmpty(Body))
            sb.AppendLine(FormatJson(Body));

        if (!string.IsNullOrEmpty(Error))
        {
            sb.AppendLine();
            sb.AppendLine($"--- error --- {Error}");
        }

        return sb.ToString().TrimEnd();
    }

    private static string FormatJson(string json)
    {
        try
        {
            return JToken.Parse(json).ToString(Formatting.Indented);
        }
        catch
        {
            return json;
        }
    }
}
