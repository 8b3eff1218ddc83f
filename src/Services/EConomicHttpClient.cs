/*
 * Wraps every call to the e-conomic REST API in one retrying, throttled pipeline and builds typed
 * endpoint helpers on top of it. SendAsync and DownloadAsync each build a request from a
 * connection's tokens, wait on a static per-agreement gate, send with a per-attempt timeout and
 * read the response into an EConomicResponse. They then classify any error through ApplyError and
 * ParseError and loop with backoff while the failure counts as retryable. GetAllPagesAsync pages
 * through list endpoints over SendAsync, and the remaining public methods only fill in paths,
 * filters and bodies. The gates are shared by all instances, so callers using the same tokens are
 * serialized and spaced even across services.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.EConomicIntegration.Api;
using MelveVo.Plugin.Misc.EConomicIntegration.Logger;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    /// <summary>
    /// Returns failures as flags and text on EConomicResponse rather than throwing for HTTP errors,
    /// timeouts and network errors; exceptions of other types still propagate. All endpoint methods
    /// are virtual so a subclass can replace individual calls.
    /// </summary>
    public class EConomicHttpClient
    {
        protected readonly ZENDATRALogger _zendatraLogger;
        protected readonly HttpClient _httpClient;
        protected readonly ISettingService _settingService;
        /// <summary>
        /// Caches the debug setting for this instance's lifetime after the first read, so a changed
        /// setting is only seen by instances created afterwards.
        /// </summary>
        private bool? _debugEnabled;

        /// <summary>
        /// Changes settings on the HttpClient it is given, so every other user of that same
        /// HttpClient instance sees the infinite timeout and the added User-Agent value.
        /// </summary>
        public EConomicHttpClient(ZENDATRALogger zendatraLogger, HttpClient httpClient, ISettingService settingService)
        {
            // Turns off the client-wide timeout because each attempt gets its own
            // CancellationTokenSource in SendAsync and DownloadAsync, and that token alone decides
            // when a request is cut off.
            httpClient.Timeout = Timeout.InfiniteTimeSpan;
            httpClient.DefaultRequestHeaders.UserAgent.TryParseAdd("");
            _zendatraLogger = zendatraLogger;
            _httpClient = httpClient;
            _settingService = settingService;
        }

        /// <summary>
        /// Used both to serialize request bodies and to deserialize responses. Property names
        /// become camelCase, null properties are omitted from requests, date strings are kept as
        /// text instead of being converted to DateTime, and floating values are read as decimal so
        /// money amounts are not rounded through double.
        /// </summary>
        public static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            NullValueHandling = NullValueHandling.Ignore,
            Culture = CultureInfo.InvariantCulture,
            DateParseHandling = DateParseHandling.None,
            FloatParseHandling = FloatParseHandling.Decimal,
            Formatting = Formatting.None
        };

        /// <summary>
        /// Reduces a token to a short form for the debug log so the full secret is never written;
        /// null or empty input gives an empty string.
        /// </summary>
        public static string Mask(string secret)
        {
            if (string.IsNullOrEmpty(secret))
                return string.Empty;

            if (string.Equals(secret, "", StringComparison.InvariantCultureIgnoreCase))
                return "";

            // Only secrets longer than twelve characters reveal anything, namely the last four
            // characters after trimming; shorter ones are fully hidden so that four characters
            // never make up a large share of the secret.
            if (secret.Length > 12)
            {
                var trimmed = secret.Trim();
                return "" + trimmed.Substring(trimmed.Length - 4);
            }

            return "";
        }

        /// <summary>
        /// Derives a stable key that groups requests by agreement for the rate gates without
        /// keeping the raw tokens as dictionary keys. Demo connections all share one fixed key, so
        /// they are throttled together.
        /// </summary>
        public static string GetAgreementKey(EConomicConnection connection)
        {
            var key = connection?.IsDemo == true
                ? ""
                : connection?.AppSecretToken?.Trim() + "" + connection?.AgreementGrantToken?.Trim();

            // Takes the first 32 hex characters of the SHA-256 digest, which is 16 of its 32
            // bytes. The same token pair always maps to the same gate, and whitespace around the
            // tokens does not change the key because they are trimmed first.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 32);
        }

        /// <summary>
        /// Returns the gate with its semaphore held, and the caller must release it in a finally
        /// block. Because the semaphore is held for the whole send and body read, requests for one
        /// agreement run strictly one at a time.
        /// </summary>
        private static async Task<AgreementGate> AcquireGateAsync(string agreementKey)
        {
            var gate = AgreementGates.GetOrAdd(agreementKey, _ => new AgreementGate());
            await gate.Semaphore.WaitAsync();

            TimeSpan wait;
            lock (gate.SyncRoot)
            {
                // Books the next slot under the lock because PushDownGate may move NextAllowedUtc
                // without holding the semaphore. For example, if the next allowed time is 200 ms
                // from now, this caller starts then, waits 200 ms, and the following slot is
                // placed one MinRequestInterval after that start.
                var now = DateTime.UtcNow;
                var start = gate.NextAllowedUtc > now ? gate.NextAllowedUtc : now;
                gate.NextAllowedUtc = start.Add(EConomicDefaults.MinRequestInterval);
                wait = start - now;
            }

            // The wait happens while the semaphore is held, so queued callers cannot skip ahead of
            // the reserved slot.
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait);

            return gate;
        }

        /// <summary>
        /// Pushes the next allowed time for an agreement out to now plus delay, and never pulls it
        /// earlier. This lets a 429 or a low remaining quota seen by one caller hold back every
        /// other caller on the same agreement.
        /// </summary>
        private static void PushDownGate(string agreementKey, TimeSpan delay)
        {
            var gate = AgreementGates.GetOrAdd(agreementKey, _ => new AgreementGate());
            lock (gate.SyncRoot)
            {
                var until = DateTime.UtcNow.Add(delay);
                if (until > gate.NextAllowedUtc)
                    gate.NextAllowedUtc = until;
            }
        }

        protected async Task<bool> IsDebugEnabledAsync()
        {
            if (!_debugEnabled.HasValue)
                _debugEnabled = (await _settingService.LoadSettingAsync<EConomicIntegrationSettings>()).showDebugInfo;

            return _debugEnabled.Value;
        }

        /// <summary>
        /// Prefers the server's Retry-After header, first as a relative delta and then as an
        /// absolute date still in the future. Otherwise it falls back to exponential backoff:
        /// attempt 1 waits 1 s, attempt 2 waits 2 s and attempt 3 waits 4 s. A null response, as
        /// after a timeout, always takes the exponential path.
        /// </summary>
        protected static TimeSpan GetRetryDelay(HttpResponseMessage response, int attempt)
        {
            var retryAfter = response?.Headers.RetryAfter;

            if (retryAfter?.Delta is TimeSpan delta && delta > TimeSpan.Zero)
                return delta;

            if (retryAfter?.Date is DateTimeOffset date && date > DateTimeOffset.UtcNow)
                return date - DateTimeOffset.UtcNow;

            return TimeSpan.FromSeconds(Math.Pow(2, attempt - 1));
        }

        /// <summary>
        /// Looks in the response headers first and then in the content headers, joining repeated
        /// values into one string; returns null when the header is absent or there is no response.
        /// </summary>
        protected static string ReadHeader(HttpResponseMessage response, string name)
        {
            if (response == null)
                return null;

            if (response.Headers.TryGetValues(name, out var values))
                return string.Join("", values);

            IEnumerable<string> contentValues = null;
            if (response.Content?.Headers.TryGetValues(name, out contentValues) ?? false)
                return string.Join("", contentValues);

            return null;
        }

        /// <summary>
        /// Copies the rate-limit, call-cost and cache headers onto the result for logging. It slows
        /// the agreement down early when the remaining quota runs low, before the server starts
        /// answering 429.
        /// </summary>
        private static void ReadRateLimiting<TResult>(EConomicResponse<TResult> result, HttpResponseMessage response, string agreementKey)
        {
            result.RateLimiting = ReadHeader(response, "");
            result.CallCost = ReadHeader(response, "");
            result.IsResultFromCache = string.Equals(ReadHeader(response, "")?.Trim(), "", StringComparison.InvariantCultureIgnoreCase);

            if (string.IsNullOrWhiteSpace(result.RateLimiting))
                return;

            try
            {
                var match = RateLimitingRegex.Match(result.RateLimiting);
                // Group 1 is read as the remaining calls and group 2 as the limit. The threshold
                // uses integer division: with limit 100 and 9 remaining, 9 < 10 triggers the
                // slowdown, while a limit below 10 makes the threshold 0 so it never triggers.
                if (match.Success &&
                    long.TryParse(match.Groups[1].Value, out var remaining) &&
                    long.TryParse(match.Groups[2].Value, out var limit) &&
                    limit > 0 && remaining < limit / 10)
                {
                    PushDownGate(agreementKey, EConomicDefaults.LowRateLimitDelay);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds the query string for SendAsync. Parameters with a null or empty value are
        /// dropped, so optional filters can be passed unconditionally; only values are URI-escaped,
        /// keys are used as given. An empty or null input gives an empty string so the path is left
        /// unchanged.
        /// </summary>
        protected static string BuildQuery(IEnumerable<KeyValuePair<string, string>> query)
        {
            var parameters = query?
                .Where(parameter => !string.IsNullOrEmpty(parameter.Value))
                .Select(parameter => parameter.Key + "" + Uri.EscapeDataString(parameter.Value))
                .ToList();

            if (parameters == null || !parameters.Any())
                return string.Empty;

            return "" + string.Join("", parameters);
        }

        /// <summary>
        /// Writes nothing unless debug output is enabled. Tokens pass through Mask, and request and
        /// response bodies are cut to 20,000 characters each to keep log entries bounded.
        /// </summary>
        protected async Task LogRequestAsync<TResult>(EConomicResponse<TResult> result, int attempt, EConomicConnection connection)
        {
            if (!await IsDebugEnabledAsync())
                return;

            var message = $"{attempt}{result.Method}{result.Url}{result.StatusCode}{result.DurationMs}" +
                          $"{Mask(connection?.AppSecretToken)}{Mask(connection?.AgreementGrantToken)}{connection?.IsDemo}" +
                          $"{result.IdempotencyKey}{result.IsResultFromCache}{result.CallCost}{result.RateLimiting}" +
                          $"{Environment.NewLine}{Truncate(result.RequestBody, 20000)}" +
                          $"{Environment.NewLine}{Truncate(result.Body, 20000)}";

            await _zendatraLogger.LogMessageAsync(message +
                (string.IsNullOrEmpty(result.Error) ? string.Empty : Environment.NewLine + "" + result.Error));
        }

        /// <summary>
        /// Fills in the error text and code and sets the category flag for the status. It returns
        /// whether the caller should retry: 429 always retries, and 5xx retries only when the
        /// request is safe to repeat. Every other status is final.
        /// </summary>
        protected static bool ApplyError<TResult>(EConomicResponse<TResult> result, HttpResponseMessage response, bool isGet, bool canRepeat)
        {
            (result.Error, result.ErrorCode) = ParseError(result.StatusCode, result.Body);

            switch (response.StatusCode)
            {
                case HttpStatusCode.BadRequest:
                case HttpStatusCode.MethodNotAllowed:
                case HttpStatusCode.NotAcceptable:
                case HttpStatusCode.Conflict:
                case HttpStatusCode.UnsupportedMediaType:
                case HttpStatusCode.UnprocessableEntity:
                    result.IsValidationError = true;
                    return false;
                case HttpStatusCode.Unauthorized:
                    result.IsAuthorizationError = true;
                    result.Error += "";
                    return false;
                case HttpStatusCode.Forbidden:
                    result.IsAuthorizationError = true;
                    result.Error += "";
                    return false;
                case HttpStatusCode.NotFound:
                    result.IsNotFound = true;
                    return false;
                case HttpStatusCode.TooManyRequests:
                    return true;
                default:
                    // A 5xx on a non-GET request that cannot be repeated is marked uncertain
                    // because the server may already have applied the change; it is not retried,
                    // to avoid a duplicate write.
                    if (result.StatusCode >= 500)
                    {
                        if (!isGet && !canRepeat)
                            result.IsUncertain = true;
                        return canRepeat;
                    }
                    return false;
            }
        }

        /// <summary>
        /// Flattens an arbitrarily nested error payload into one message per error and builds a
        /// dotted-style path from the property names on the way down. Plain values are added with
        /// their path, arrays keep the same path for every item, and an object carrying an error
        /// message produces a single formatted line.
        /// </summary>
        private static void CollectErrors(JToken token, string path, ICollection<string> messages)
        {
            if (token is JValue value)
            {
                var text = value.ToString(CultureInfo.InvariantCulture);
                if (!string.IsNullOrWhiteSpace(text))
                    messages.Add(string.IsNullOrEmpty(path) ? text : path + "" + text);
                return;
            }

            if (token is JArray array)
            {
                foreach (var item in array)
                    CollectErrors(item, path, messages);
                return;
            }

            if (token is not JObject errorObject)
                return;

            var errorMessage = errorObject.Value<string>("");
            if (!string.IsNullOrWhiteSpace(errorMessage))
            {
                var index = errorObject[""]?.ToString();
                // An index on the error object is appended to the path so errors on individual
                // collection items can be told apart.
                var location = string.IsNullOrEmpty(index) ? path : path + "" + index + "";
                var fieldName = errorObject.Value<string>("");
                var hint = errorObject.Value<string>("");

                // The hint is left out when it only repeats the message, and field name and hint
                // are added only when present.
                messages.Add((string.IsNullOrEmpty(location) ? string.Empty : location + "") +
                             errorMessage +
                             (string.IsNullOrWhiteSpace(fieldName) ? string.Empty : "" + fieldName + "") +
                             (string.IsNullOrWhiteSpace(hint) || hint == errorMessage ? string.Empty : "" + hint));
                return;
            }

            foreach (var property in errorObject.Properties())
            {
                // One specially named property is descended into without extending the path, so
                // its children are reported under the parent's path.
                if (string.Equals(property.Name, "", StringComparison.InvariantCultureIgnoreCase))
                    CollectErrors(property.Value, path, messages);
                else
                    CollectErrors(property.Value, string.IsNullOrEmpty(path) ? property.Name : path + "" + property.Name, messages);
            }
        }

        /// <summary>
        /// Turns a status code and body into readable error text plus the API's error code. It
        /// never throws: an empty body gives only the status prefix, a zero or negative status
        /// gives no status prefix, and a body that is not a parsable JSON object falls back to its
        /// first 500 characters.
        /// </summary>
        public static (string Error, string ErrorCode) ParseError(int statusCode, string body)
        {
            var prefix = statusCode <= 0 ? "" : "" + statusCode;

            if (string.IsNullOrWhiteSpace(body))
                return (prefix, null);

            try
            {
                if (JToken.Parse(body) is JObject json)
                {
                    var apiError = json.ToObject<EConomicApiError>(JsonSerializer.Create(SerializerSettings));
                    var details = new List<string>();
                    CollectErrors(apiError?.Errors, null, details);

                    // Combines up to four parts in order: the top-level message, the distinct
                    // collected details, the developer hint only when there are no details, and
                    // the log id. Trailing periods are trimmed from the first two parts so the
                    // joined text does not end up with doubled punctuation.
                    var parts = new[]
                    {
                        string.IsNullOrWhiteSpace(apiError?.Message) ? null : apiError.Message.Trim().TrimEnd('.') + "",
                        details.Any() ? string.Join("", details.Distinct()).TrimEnd('.') + "" : null,
                        details.Any() || string.IsNullOrWhiteSpace(apiError?.DeveloperHint) ? null : apiError.DeveloperHint.Trim(),
                        string.IsNullOrWhiteSpace(apiError?.LogId) ? null : "" + apiError.LogId + ""
                    };

                    var message = string.Join("", parts.Where(part => !string.IsNullOrWhiteSpace(part)));
                    if (!string.IsNullOrWhiteSpace(message))
                        return (prefix + "" + message, apiError?.ErrorCode);
                }
            }
            catch
            {
            }

            // Reached when the body is not a JSON object, fails to parse, or yields no usable
            // parts; the raw body is capped at 500 characters to keep error text short.
            return (prefix + "" + (body.Length > 500 ? body.Substring(0, 500) : body), null);
        }

        /// <summary>
        /// Prepares a value for a filter expression by trimming it and putting '$' in front of each
        /// character that has meaning in the filter syntax. For example "a,b" becomes "a$,b" and
        /// "$" becomes "$$". A null value gives an empty string.
        /// </summary>
        public static string EscapeFilterValue(string value)
        {
            var text = (value ?? string.Empty).Trim();
            var builder = new StringBuilder(text.Length);

            foreach (var character in text)
            {
                switch (character)
                {
                    case '$':
                    case '(':
                    case ')':
                    case '*':
                    case ',':
                    case '[':
                    case ']':
                        builder.Append('$');
                        break;
                }
                builder.Append(character);
            }

            return builder.ToString();
        }

        public static string FormatDate(DateTime date)
        {
            return date.ToString("", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads a date from the API. The exact format is tried first; otherwise any
        /// invariant-culture date-time is accepted, treated as UTC when it has no offset, and
        /// reduced to its UTC calendar date. Null, blank or unparsable input gives null.
        /// </summary>
        public static DateTime? ParseDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return null;

            if (DateTime.TryParseExact(value.Trim(), "", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                return date;

            if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var offset))
                return null;

            return offset.UtcDateTime.Date;
        }

        /// <summary>
        /// Tries two time-zone ids in turn to cover hosts with different zone databases. If neither
        /// is found, UTC is used, so the dates returned by GetDanishToday and ToDanishDate are then
        /// UTC dates. The lookup is repeated on every call.
        /// </summary>
        public static TimeZoneInfo GetDanishTimeZone()
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById("");
            }
            catch
            {
                try
                {
                    return TimeZoneInfo.FindSystemTimeZoneById("");
                }
                catch
                {
                    return TimeZoneInfo.Utc;
                }
            }
        }

        public static DateTime GetDanishToday()
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, GetDanishTimeZone()).Date;
        }

        /// <summary>
        /// SpecifyKind forces the input to be read as UTC whatever its Kind. Without it, a Local
        /// value would make ConvertTimeFromUtc throw, and the result is the local calendar date for
        /// that instant.
        /// </summary>
        public static DateTime ToDanishDate(DateTime utcDate)
        {
            return TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utcDate, DateTimeKind.Utc), GetDanishTimeZone()).Date;
        }

        /// <summary>
        /// Null, empty or short enough text is returned unchanged; longer text is cut to maxLength
        /// characters and a marker is appended.
        /// </summary>
        public static string Truncate(string text, int maxLength)
        {
            if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
                return text;

            return text.Substring(0, maxLength) + "";
        }

        /// <summary>
        /// Sends one logical request and may send it up to MaxAttemptsPerRequest times. Each
        /// attempt gets a fresh result object, so the returned result describes only the last
        /// attempt. Missing tokens and demo writes are refused before anything is sent.
        /// </summary>
        public virtual async Task<EConomicResponse<TResult>> SendAsync<TResult>(
            EConomicConnection connection, 
            HttpMethod method, 
            string path,
            IEnumerable<KeyValuePair<string, string>> query = null, 
            object body = null, 
            string idempotencyKey = null)
        {
            var url = EConomicDefaults.RestBase + path + BuildQuery(query);
            // The body is serialized once, outside the retry loop, so every attempt sends
            // identical JSON.
            var json = body != null ? JsonConvert.SerializeObject(body, SerializerSettings) : null;

            bool isGet = method == HttpMethod.Get;

            // Only GET, PUT or a request carrying an idempotency key counts as repeatable. A POST
            // or DELETE without a key is never retried after it may have reached the server.
            bool canRepeat = isGet || method == HttpMethod.Put || !string.IsNullOrEmpty(idempotencyKey);

            int attempt = 1;

            while (true)
            {
                var result = new EConomicResponse<TResult>
                {
                    Method = method.Method,
                    Url = url,
                    RequestBody = json,
                    IdempotencyKey = idempotencyKey
                };

                // Checked inside the loop but always on the first pass, since the connection does
                // not change between attempts; the refusal is returned without contacting the
                // server.
                if (connection == null || (!connection.IsDemo && !connection.HasTokens))
                {
                    result.Error = EConomicDefaults.ErrorNoTokens;
                    result.IsAuthorizationError = true;
                    return result;
                }

                // Demo connections are read-only, so any non-GET is refused locally and flagged so
                // callers can tell this refusal from a server-side authorization error.
                if (connection.IsDemo && !isGet)
                {
                    result.Error = EConomicDefaults.ErrorDemoReadOnly;
                    result.IsAuthorizationError = true;
                    result.IsDemoRefusal = true;
                    return result;
                }

                var agreementKey = GetAgreementKey(connection);
                HttpResponseMessage response = null;
                var retry = false;
                var stopwatch = new Stopwatch();

                // Everything from here to the finally runs with the agreement's semaphore held;
                // the finally releases it even when an exception type not caught below escapes.
                var gate = await AcquireGateAsync(agreementKey);
                try
                {
                    using var request = new HttpRequestMessage(method, url);
                    // Demo requests send fixed header values instead of the connection's tokens,
                    // which is why demo connections pass the token check without HasTokens.
                    request.Headers.TryAddWithoutValidation(EConomicDefaults.AppSecretTokenHeader, connection.IsDemo ? "" : connection.AppSecretToken.Trim());
                    request.Headers.TryAddWithoutValidation(EConomicDefaults.AgreementGrantTokenHeader, connection.IsDemo ? "" : connection.AgreementGrantToken.Trim());
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                    if (!string.IsNullOrEmpty(idempotencyKey))
                        request.Headers.TryAddWithoutValidation(EConomicDefaults.IdempotencyHeader, idempotencyKey);

                    if (json != null)
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                    // A new token per attempt gives each attempt the full RequestTimeoutSeconds,
                    // and it covers both the send and reading the body.
                    using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(EConomicDefaults.RequestTimeoutSeconds));
                    stopwatch.Start();
                    try
                    {
                        response = await _httpClient.SendAsync(request, requestTimeout.Token);
                        var responseBody = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                        stopwatch.Stop();

                        result.StatusCode = (int)response.StatusCode;
                        result.Body = responseBody;
                        result.IsSuccess = response.IsSuccessStatusCode;

                        // Read for both success and error responses, so a nearly exhausted quota
                        // slows later requests either way.
                        ReadRateLimiting(result, response, agreementKey);

                        if (result.IsSuccess)
                        {
                            // An empty success body, as some responses have, leaves Data at its
                            // default and still counts as success.
                            if (!string.IsNullOrWhiteSpace(responseBody))
                            {
                                try
                                {
                                    result.Data = JsonConvert.DeserializeObject<TResult>(responseBody, SerializerSettings);
                                }
                                catch (Exception exception)
                                {
                                    // The server accepted the request but its reply could not be
                                    // read, so a write is marked uncertain: it may have taken
                                    // effect. This case is not retried.
                                    result.IsSuccess = false;
                                    result.IsUncertain = !isGet;
                                    result.Error = "Kunne ikke læse svaret fra e-conomic" + exception.Message;
                                }
                            }
                        }
                        else
                        {
                            retry = ApplyError(result, response, isGet, canRepeat);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // Raised when the per-attempt token fires. A write that timed out may
                        // still have reached the server, so it is uncertain and retried only if
                        // repeatable.
                        stopwatch.Stop();
                        result.Error = "Timeout efter " + EConomicDefaults.RequestTimeoutSeconds + " sekunder";
                        result.IsTimeout = true;
                        result.IsUncertain = !isGet;
                        retry = canRepeat;
                    }
                    catch (HttpRequestException exception)
                    {
                        stopwatch.Stop();
                        result.Error = "Netværksfejl: " + exception.Message;
                        // Connection and name-resolution failures mean the request never reached
                        // the server, so even a non-repeatable write is retried and is not marked
                        // uncertain.
                        var connectionFailed = exception.HttpRequestError == HttpRequestError.ConnectionError ||
                                    exception.HttpRequestError == HttpRequestError.NameResolutionError;
                        retry = canRepeat || connectionFailed;
                        result.IsUncertain = !isGet && !connectionFailed;
                    }
                }
                finally
                {
                    // Released before logging and before any backoff wait, so other callers on the
                    // same agreement can proceed while this one sleeps, unless PushDownGate below
                    // holds them back.
                    gate.Semaphore.Release();
                }

                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                await LogRequestAsync(result, attempt, connection);

                // The delay is computed from the response headers before the response is disposed
                // a few lines further down.
                var delay = retry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
                // Spreads a 429 backoff to the whole agreement, so concurrent callers wait too
                // instead of each hitting the limit in turn.
                if (result.StatusCode == 429)
                {
                    PushDownGate(agreementKey, delay);
                }
                response?.Dispose();

                // Stops when there is no retry, when the attempt limit is reached, or when the
                // server asks for a wait longer than MaxRetryDelay. A long wait is handed back to
                // the caller through RetryAtUtc instead of blocking this call.
                if (!retry || attempt >= EConomicDefaults.MaxAttemptsPerRequest || delay > EConomicDefaults.MaxRetryDelay)
                {
                    if (result.StatusCode == 429)
                    {
                        result.IsRateLimited = true;
                        // Without a usable Retry-After or backoff delay, one minute is reported as
                        // the earliest retry time.
                        result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                        result.Error ??= "e-conomic RestApi: Tolerance tilstand overskridet. Vent for noget tid.";
                    }
                    return result;
                }

                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
                response = null;
                attempt++;
            }
        }

        /// <summary>
        /// Fetches binary content, used here for invoice PDFs, with the same gate, timeout and
        /// retry loop as SendAsync. Being a GET, every failure that ApplyError considers retryable,
        /// every timeout and every network error is retried. Content and type are returned only for
        /// a real PDF response.
        /// </summary>
        public virtual async Task<(EConomicResponse<object> Result, byte[] Content, string ContentType)> DownloadAsync(
            EConomicConnection connection, string path)
        {
            var url = EConomicDefaults.RestBase + path;

            int attempt = 1;
            while (true)
            {
                var result = new EConomicResponse<object>
                {
                    Method = HttpMethod.Get.Method,
                    Url = url
                };

                if (connection == null || (!connection.IsDemo && !connection.HasTokens))
                {
                    result.Error = EConomicDefaults.ErrorNoTokens;
                    result.IsAuthorizationError = true;
                    return (result, null, null);
                }

                // There is no demo refusal here because the request is always a GET, which demo
                // connections may make.
                var agreementKey = GetAgreementKey(connection);
                HttpResponseMessage response = null;
                var retry = false;
                byte[] content = null;
                string ContentType = null;
                var stopwatch = new Stopwatch();

                var gate = await AcquireGateAsync(agreementKey);
                try
                {
                    using var request = new HttpRequestMessage(HttpMethod.Get, url);
                    request.Headers.TryAddWithoutValidation(EConomicDefaults.AppSecretTokenHeader, connection.IsDemo ? "" : connection.AppSecretToken.Trim());
                    request.Headers.TryAddWithoutValidation(EConomicDefaults.AgreementGrantTokenHeader, connection.IsDemo ? "" : connection.AgreementGrantToken.Trim());
                    request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/pdf"));

                    using var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(EConomicDefaults.RequestTimeoutSeconds));
                    stopwatch.Start();
                    try
                    {
                        response = await _httpClient.SendAsync(request, requestTimeout.Token);
                        result.StatusCode = (int)response.StatusCode;
                        result.IsSuccess = response.IsSuccessStatusCode;
                        ReadRateLimiting(result, response, agreementKey);

                        if (result.IsSuccess)
                        {
                            content = await response.Content.ReadAsByteArrayAsync(requestTimeout.Token);
                            ContentType = response.Content.Headers.ContentType?.MediaType;

                            // The log and result body get a size and type summary instead of the
                            // binary content.
                            result.Body = $"{content.Length} byte ({ContentType}";

                            // A success status with another content type, such as an HTML or JSON
                            // error page, is treated as a failure. Its bytes are decoded as UTF-8
                            // text into Body so the log shows what came back, and no content is
                            // returned.
                            if (!string.Equals(ContentType, "application/pdf", StringComparison.InvariantCultureIgnoreCase))
                            {
                                result.IsSuccess = false;
                                result.Error = "e-conomic returnerede ikke en PDF (" + ContentType + "). ";
                                result.Body = Encoding.UTF8.GetString(content);
                                content = null;
                            }
                        }
                        else
                        {
                            result.Body = await response.Content.ReadAsStringAsync(requestTimeout.Token);
                            // Passes true for both GET and repeatable, so 429 and every 5xx are
                            // retried and nothing is ever marked uncertain.
                            retry = ApplyError(result, response, true, true);
                        }

                        stopwatch.Stop();
                    }
                    catch (OperationCanceledException)
                    {
                        stopwatch.Stop();
                        result.Error = "Timeout efter " + EConomicDefaults.RequestTimeoutSeconds + " sekunder";
                        result.IsTimeout = true;
                        retry = true;
                    }
                    catch (HttpRequestException exception)
                    {
                        stopwatch.Stop();
                        result.Error = "Netværksfejl: " + exception.Message;
                        retry = true;
                    }
                }
                finally
                {
                    gate.Semaphore.Release();
                }

                result.DurationMs = (int)stopwatch.ElapsedMilliseconds;
                await LogRequestAsync(result, attempt, connection);

                var delay = retry ? GetRetryDelay(response, attempt) : TimeSpan.Zero;
                if (result.StatusCode == 429)
                {
                    PushDownGate(agreementKey, delay);
                }
                response?.Dispose();

                if (!retry || attempt >= EConomicDefaults.MaxAttemptsPerRequest || delay > EConomicDefaults.MaxRetryDelay)
                {
                    if (result.StatusCode == 429)
                    {
                        result.IsRateLimited = true;
                        // Unlike SendAsync, no default error text is added for a final 429 here.
                        result.RetryAtUtc = DateTime.UtcNow.Add(delay > TimeSpan.Zero ? delay : TimeSpan.FromMinutes(1));
                    }
                    return (result, content, ContentType);
                }

                if (delay > TimeSpan.Zero)
                    await Task.Delay(delay);
                response = null;
                content = null;
                ContentType = null;
                attempt++;
            }
        }

        /// <summary>
        /// Collects a whole list endpoint by requesting zero-based pages until the server reports
        /// no next page, a page comes back empty, or maxPages pages have been read. Each page goes
        /// through SendAsync, so it is gated and retried individually.
        /// </summary>
        public virtual async Task<EConomicResponse<List<T>>> GetAllPagesAsync<T>(
            EConomicConnection connection, 
            string path,
            string filter = null, 
            int pageSize = EConomicDefaults.ListPageSize, 
            int maxPages = EConomicDefaults.MaxListPages)
        {
            var items = new List<T>();

            for (var page = 0; ; page++)
            {
                // The filter, the page index and the page size are sent as query parameters; a
                // null filter is dropped by BuildQuery.
                var query = new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("", filter),
                    new KeyValuePair<string, string>("", page.ToString(CultureInfo.InvariantCulture)),
                    new KeyValuePair<string, string>("", pageSize.ToString(CultureInfo.InvariantCulture))
                };

                var response = await SendAsync<EConomicCollection<T>>(connection, HttpMethod.Get, path, query);
                // Any failed page ends the whole listing with that page's error, and items
                // gathered from earlier pages are not returned.
                if (!response.IsSuccess)
                    return response.CopyTo<List<T>>(new EConomicResponse<List<T>>());

                items.AddRange(response.Data?.Collection ?? new List<T>());

                var hasMore = !string.IsNullOrWhiteSpace(response.Data?.Pagination?.NextPage) &&
                              (response.Data?.Collection?.Any() ?? false);

                // IsIncomplete is true only when the maxPages cap stopped the loop while more
                // pages remained. For example, with maxPages 3 and every page reporting a next
                // page, the loop returns after page index 2 with IsIncomplete set.
                if (!hasMore || page + 1 >= maxPages)
                {
                    // Status, timing and rate-limit details in the combined result come from the
                    // last page fetched.
                    var result = response.CopyTo<List<T>>(new EConomicResponse<List<T>>());
                    result.Data = items;
                    result.IsIncomplete = hasMore;
                    return result;
                }
            }
        }

        public virtual Task<EConomicResponse<EConomicSelf>> GetSelfAsync(EConomicConnection connection)
        {
            return SendAsync<EConomicSelf>(connection, HttpMethod.Get, EConomicDefaults.PathSelf);
        }

        public virtual Task<EConomicResponse<List<EConomicVatZone>>> GetVatZonesAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicVatZone>(connection, EConomicDefaults.PathVatZones);
        }

        public virtual Task<EConomicResponse<List<EConomicLayout>>> GetLayoutsAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicLayout>(connection, EConomicDefaults.PathLayouts);
        }

        public virtual Task<EConomicResponse<List<EConomicPaymentTerms>>> GetPaymentTermsAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicPaymentTerms>(connection, EConomicDefaults.PathPaymentTerms);
        }

        public virtual Task<EConomicResponse<List<EConomicUnit>>> GetUnitsAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicUnit>(connection, EConomicDefaults.PathUnits);
        }

        public virtual Task<EConomicResponse<List<EConomicProductGroup>>> GetProductGroupsAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicProductGroup>(connection, EConomicDefaults.PathProductGroups);
        }

        public virtual Task<EConomicResponse<List<EConomicCustomerGroup>>> GetCustomerGroupsAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicCustomerGroup>(connection, EConomicDefaults.PathCustomerGroups);
        }

        public virtual Task<EConomicResponse<List<EConomicCurrency>>> GetCurrenciesAsync(EConomicConnection connection)
        {
            return GetAllPagesAsync<EConomicCurrency>(connection, EConomicDefaults.PathCurrencies);
        }

        /// <summary>
        /// The escaped email is matched for equality with pageSize 1, so at most the first matching
        /// customer is returned.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicCollection<EConomicCustomer>>> FindCustomersByEmailAsync(
            EConomicConnection connection, string email)
        {
            return SendAsync<EConomicCollection<EConomicCustomer>>(connection, HttpMethod.Get, EConomicDefaults.PathCustomers,
                query: new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("filter", "email$eq:" + EscapeFilterValue(email)),
                    new KeyValuePair<string, string>("pageSize", "1")
                });
        }

        public virtual Task<EConomicResponse<EConomicCustomer>> GetCustomerAsync(EConomicConnection connection, int customerNumber)
        {
            return SendAsync<EConomicCustomer>(connection, HttpMethod.Get,
                EConomicDefaults.PathCustomers + "/" + customerNumber.ToString(CultureInfo.InvariantCulture));
        }

        public virtual Task<EConomicResponse<EConomicCustomer>> CreateCustomerAsync(
            EConomicConnection connection, EConomicCustomer customer, string idempotencyKey)
        {
            return SendAsync<EConomicCustomer>(connection, HttpMethod.Post, EConomicDefaults.PathCustomers,
                body: customer, idempotencyKey: idempotencyKey);
        }

        public virtual Task<EConomicResponse<EConomicProduct>> GetProductAsync(
            EConomicConnection connection, string productNumber)
        {
            // The product number is trimmed and URI-escaped because product numbers are free text
            // placed in the path; null becomes an empty segment.
            return SendAsync<EConomicProduct>(connection, HttpMethod.Get,
                EConomicDefaults.PathProducts + "/" + Uri.EscapeDataString(productNumber?.Trim() ?? string.Empty));
        }

        public virtual Task<EConomicResponse<EConomicProduct>> CreateProductAsync(
            EConomicConnection connection, EConomicProduct product, string idempotencyKey)
        {
            return SendAsync<EConomicProduct>(connection, HttpMethod.Post, EConomicDefaults.PathProducts,
                body: product, idempotencyKey: idempotencyKey);
        }

        public virtual Task<EConomicResponse<EConomicDraftInvoice>> CreateDraftInvoiceAsync(
            EConomicConnection connection, EConomicDraftInvoice draft, string idempotencyKey)
        {
            return SendAsync<EConomicDraftInvoice>(connection, HttpMethod.Post, EConomicDefaults.PathDrafts,
                body: draft, idempotencyKey: idempotencyKey);
        }

        /// <summary>
        /// Sent as PUT with no idempotency key; PUT counts as repeatable in SendAsync, so timeouts
        /// and 5xx responses are retried.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicDraftInvoice>> UpdateDraftInvoiceAsync(
            EConomicConnection connection, int draftInvoiceNumber, EConomicDraftInvoice draft)
        {
            return SendAsync<EConomicDraftInvoice>(connection, HttpMethod.Put,
                EConomicDefaults.PathDrafts + "/" + draftInvoiceNumber.ToString(CultureInfo.InvariantCulture),
                body: draft);
        }

        public virtual Task<EConomicResponse<EConomicDraftInvoice>> GetDraftInvoiceAsync(
            EConomicConnection connection, int draftInvoiceNumber)
        {
            return SendAsync<EConomicDraftInvoice>(connection, HttpMethod.Get,
                EConomicDefaults.PathDrafts + "/" + draftInvoiceNumber.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// DELETE without an idempotency key is not repeatable, so a 5xx or timeout is marked
        /// uncertain and not retried.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicDeleteResult>> DeleteDraftInvoiceAsync(
            EConomicConnection connection, int draftInvoiceNumber)
        {
            return SendAsync<EConomicDeleteResult>(connection, HttpMethod.Delete,
                EConomicDefaults.PathDrafts + "/" + draftInvoiceNumber.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Booking posts a reference to the draft to the booking path; the idempotency key is what
        /// makes this POST repeatable.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicBookedInvoice>> BookDraftInvoiceAsync(
            EConomicConnection connection, int draftInvoiceNumber, string idempotencyKey)
        {
            return SendAsync<EConomicBookedInvoice>(connection, HttpMethod.Post, EConomicDefaults.PathBook,
                body: new EConomicBookRequest
                {
                    DraftInvoice = new EConomicDraftReference { DraftInvoiceNumber = draftInvoiceNumber }
                }, idempotencyKey: idempotencyKey);
        }

        public virtual Task<EConomicResponse<EConomicBookedInvoice>> GetBookedInvoiceAsync(
            EConomicConnection connection, int bookedInvoiceNumber)
        {
            return SendAsync<EConomicBookedInvoice>(connection, HttpMethod.Get,
                EConomicDefaults.PathBooked + "/" + bookedInvoiceNumber.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Only the first InFilterBatchSize numbers are used, so callers must split longer lists.
        /// For example [5, 7] produces the filter "bookedInvoiceNumber$in:5$7$", and the page size
        /// matches the batch size so one page holds every match.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicCollection<EConomicBookedInvoice>>> GetBookedInvoicesByNumbersAsync(
            EConomicConnection connection, IList<int> numbers)
        {
            return SendAsync<EConomicCollection<EConomicBookedInvoice>>(connection, HttpMethod.Get, EConomicDefaults.PathBooked,
                query: new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("filter", "bookedInvoiceNumber$in:" +
                        string.Join("$", numbers.Take(EConomicDefaults.InFilterBatchSize).Select(number => number.ToString(CultureInfo.InvariantCulture))) + "$"),
                    new KeyValuePair<string, string>("pageSize", EConomicDefaults.InFilterBatchSize.ToString(CultureInfo.InvariantCulture))
                });
        }

        /// <summary>
        /// Only the first InFilterBatchSize numbers are used, joined with '$' separators and a
        /// trailing '$', as in the booked-invoice lookup.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicCollection<EConomicDraftInvoice>>> GetDraftInvoicesByNumbersAsync(
            EConomicConnection connection, IList<int> numbers)
        {
            return SendAsync<EConomicCollection<EConomicDraftInvoice>>(connection, HttpMethod.Get, EConomicDefaults.PathDrafts,
                query: new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("filter", "draftInvoiceNumber$in:" +
                        string.Join("$", numbers.Take(EConomicDefaults.InFilterBatchSize).Select(number => number.ToString(CultureInfo.InvariantCulture))) + "$"),
                    new KeyValuePair<string, string>("pageSize", EConomicDefaults.InFilterBatchSize.ToString(CultureInfo.InvariantCulture))
                });
        }

        /// <summary>
        /// Matches the escaped reference for equality and returns at most one draft.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicCollection<EConomicDraftInvoice>>> FindDraftsByReferenceAsync(
            EConomicConnection connection, string otherReference)
        {
            return SendAsync<EConomicCollection<EConomicDraftInvoice>>(connection, HttpMethod.Get, EConomicDefaults.PathDrafts,
                query: new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("filter", "otherReference$eq:" + EscapeFilterValue(otherReference)),
                    new KeyValuePair<string, string>("pageSize", "1")
                });
        }

        /// <summary>
        /// Matches the escaped reference for equality and returns at most one booked invoice.
        /// </summary>
        public virtual Task<EConomicResponse<EConomicCollection<EConomicBookedInvoice>>> FindBookedByReferenceAsync(
            EConomicConnection connection, string otherReference)
        {
            return SendAsync<EConomicCollection<EConomicBookedInvoice>>(connection, HttpMethod.Get, EConomicDefaults.PathBooked,
                query: new List<KeyValuePair<string, string>>
                {
                    new KeyValuePair<string, string>("filter", "otherReference$eq:" + EscapeFilterValue(otherReference)),
                    new KeyValuePair<string, string>("pageSize", "1")
                });
        }

        public virtual Task<(EConomicResponse<object> Result, byte[] Content, string ContentType)> DownloadBookedInvoicePdfAsync(
            EConomicConnection connection, int bookedInvoiceNumber)
        {
            return DownloadAsync(connection, EConomicDefaults.PathBooked + "/" +
                bookedInvoiceNumber.ToString(CultureInfo.InvariantCulture) + EConomicDefaults.PdfSegment);
        }

        public virtual Task<(EConomicResponse<object> Result, byte[] Content, string ContentType)> DownloadDraftInvoicePdfAsync(
            EConomicConnection connection, int draftInvoiceNumber)
        {
            return DownloadAsync(connection, EConomicDefaults.PathDrafts + "/" +
                draftInvoiceNumber.ToString(CultureInfo.InvariantCulture) + EConomicDefaults.PdfSegment);
        }

        /// <summary>
        /// Static so that all client instances in the process share throttling per agreement; this
        /// class adds entries and never removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<string, AgreementGate> AgreementGates = new ConcurrentDictionary<string, AgreementGate>();

        private static readonly Regex RateLimitingRegex =
            new Regex(EConomicDefaults.RateLimitingRegex, RegexOptions.Compiled);

        /// <summary>
        /// Holds the state for one agreement: a semaphore that lets one request run at a time, and
        /// the earliest time the next request may start.
        /// </summary>
        private class AgreementGate
        {
            public readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
            /// <summary>
            /// Guards NextAllowedUtc because PushDownGate changes it without holding the semaphore.
            /// </summary>
            public readonly object SyncRoot = new object();
            /// <summary>
            /// Starts at MinValue so the first request for an agreement is sent without waiting.
            /// </summary>
            public DateTime NextAllowedUtc = DateTime.MinValue;
        }
    }
}
