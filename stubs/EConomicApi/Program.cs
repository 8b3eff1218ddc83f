/*
 * Stand-in for the e-conomic REST server, for local runs and tests of the plug-in (never the real
 * service). One agreement is held in memory (AgreementStore); the answers follow the REST API's
 * public conventions as the plug-in's client uses them: JSON in camelCase, lists as
 * { collection, pagination, self }, errors as { message, errorCode, developerHint, logId, errors }.
 *
 * Start:  dotnet run --project stubs/EConomicApi -- --urls http://127.0.0.1:5081
 *         [--AppSecretToken=...] [--AgreementGrantToken=...]   (defaults "stand-in-secret" / "stand-in-grant")
 * It binds 127.0.0.1 (default http://127.0.0.1:5081). Every API request must carry both token headers
 * (X-AppSecretToken, X-AgreementGrantToken) with the configured values: a missing, empty or wrong token
 * gets 401. The stand-in's own endpoints under /stand-in/ need no tokens.
 *
 * What it tolerates:
 * - The client's list and search requests carry their parameters glued straight onto the path (the
 *   query's keys and separators are empty in the client), e.g. "vat-zones01000" or
 *   "customersfilteremail...pageSize1". The stand-in reads no parameter from such a request: any GET
 *   whose path is a known collection name followed by extra characters gets the whole collection as
 *   one page (no nextPage). The client matches what it needs by number, reference or e-mail itself.
 * - Dates go out in the invariant general format ("MM/dd/yyyy HH:mm:ss"); they, like every value the
 *   stand-in does not need for its work, are stored and returned as sent.
 * - A line with an empty product number (or empty description) is taken as a line without product (no VAT).
 * - Paths with doubled slashes (base address and path both carrying one) are read as single slashes.
 *
 * Endpoints (paths relative to the base address):
 *   GET  self | layouts | payment-terms | units | product-groups | customer-groups | vat-zones | currencies
 *   GET  customers | customers/{n}              POST customers
 *   GET  products  | products/{number}          POST products
 *   GET  invoices/drafts | invoices/drafts/{n} | invoices/drafts/{n}/pdf
 *   POST invoices/drafts   PUT invoices/drafts/{n}   DELETE invoices/drafts/{n}
 *   POST invoices/booked { draftInvoice: { draftInvoiceNumber } }   (book a draft; credit notes are drafts with negative lines)
 *   GET  invoices/booked | invoices/booked/{n} | invoices/booked/{n}/pdf
 *   POST /stand-in/invoices/booked/{n}/payments { amount }   (the accountant registers a payment: remainder goes down)
 *   GET  /stand-in/state                                      (customers, products, drafts and booked invoices)
 * A request with an Idempotency-Key header gets the first answer again for the same key and path.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EConomicApi;

const string AppSecretTokenHeader = "X-AppSecretToken";
const string AgreementGrantTokenHeader = "X-AgreementGrantToken";
const string IdempotencyHeader = "Idempotency-Key";

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseUrls(builder.Configuration["urls"] ?? "http://127.0.0.1:5081");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);

var appSecretToken = builder.Configuration["AppSecretToken"] ?? "stand-in-secret";
var agreementGrantToken = builder.Configuration["AgreementGrantToken"] ?? "stand-in-grant";
var store = new AgreementStore();
var idempotencyGate = new SemaphoreSlim(1, 1);

var app = builder.Build();

// errors in the REST API's shape
app.Use(async (context, next) =>
{
    try
    {
        await next();
    }
    catch (ApiError error) when (!context.Response.HasStarted)
    {
        context.Response.Clear();
        await Results.Json(error.ToJson(), statusCode: error.Status).ExecuteAsync(context);
    }
});

// the base address ends in a slash; a path that starts with one as well is read the same
app.Use((context, next) =>
{
    var path = context.Request.Path.Value ?? "/";
    if (path.Contains("//"))
        context.Request.Path = new PathString(Regex.Replace(path, "/{2,}", "/"));

    return next();
});

// both tokens, as given at start, on every API request
app.Use((context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/stand-in"))
        return next();

    var secret = context.Request.Headers[AppSecretTokenHeader].ToString();
    var grant = context.Request.Headers[AgreementGrantTokenHeader].ToString();
    if (string.IsNullOrEmpty(secret) || string.IsNullOrEmpty(grant))
        throw new ApiError(401, "Unauthorized", "The request has no valid authentication tokens.",
            $"Send the {AppSecretTokenHeader} and {AgreementGrantTokenHeader} headers.");
    if (secret != appSecretToken || grant != agreementGrantToken)
        throw new ApiError(401, "Unauthorized", "The authentication tokens are not valid for this agreement.",
            $"Check the values of the {AppSecretTokenHeader} and {AgreementGrantTokenHeader} headers.");

    return next();
});

// the same idempotency key on the same path gets the first answer again
app.Use(async (context, next) =>
{
    var key = context.Request.Headers[IdempotencyHeader].ToString();
    if (string.IsNullOrEmpty(key))
    {
        await next();
        return;
    }

    var slot = $"{key}|{context.Request.Method} {context.Request.Path}";
    await idempotencyGate.WaitAsync();
    try
    {
        if (!store.TryGetAnswer(slot, out var answer))
        {
            var original = context.Response.Body;
            using var buffer = new MemoryStream();
            context.Response.Body = buffer;
            try
            {
                await next();
            }
            catch (ApiError error)
            {
                context.Response.Clear();
                await Results.Json(error.ToJson(), statusCode: error.Status).ExecuteAsync(context);
            }
            finally
            {
                context.Response.Body = original;
            }

            answer = new StoredAnswer(context.Response.StatusCode, context.Response.ContentType, buffer.ToArray());
            if (answer.Status < 500)
                store.SaveAnswer(slot, answer);
            await original.WriteAsync(answer.Body);
            return;
        }

        context.Response.StatusCode = answer.Status;
        context.Response.ContentType = answer.ContentType;
        await context.Response.Body.WriteAsync(answer.Body);
    }
    finally
    {
        idempotencyGate.Release();
    }
});

app.UseRouting();

static string BaseUrl(HttpRequest request) => $"{request.Scheme}://{request.Host}{request.PathBase}/";

static async Task<JsonObject> ReadBodyAsync(HttpRequest request)
{
    try
    {
        return JsonNode.Parse(await new StreamReader(request.Body).ReadToEndAsync()) as JsonObject
               ?? throw new ApiError(400, "InvalidJson", "The request body must be a JSON object.");
    }
    catch (System.Text.Json.JsonException exception)
    {
        throw new ApiError(400, "InvalidJson", "The request body is not valid JSON.", exception.Message);
    }
}

static IResult Pdf(JsonObject company, JsonObject document, bool booked, string what, int number)
{
    if (document == null)
        throw new ApiError(404, "NotFound", $"The {what} {number} was not found.", $"No {what} has the number {number}.");

    return Results.File(InvoicePdf.Render(company, document, booked), "application/pdf", $"{number}.pdf");
}

app.MapGet("/self", () => store.GetSelf());

app.MapGet("/customers/{number:int}", (int number) => store.GetCustomer(number));
app.MapPost("/customers", async (HttpRequest request) =>
    Results.Json(store.CreateCustomer(await ReadBodyAsync(request)), statusCode: 201));

app.MapGet("/products/{number}", (string number) => store.GetProduct(number));
app.MapPost("/products", async (HttpRequest request) =>
    Results.Json(store.CreateProduct(await ReadBodyAsync(request)), statusCode: 201));

app.MapPost("/invoices/drafts", async (HttpRequest request) =>
    Results.Json(store.CreateDraft(await ReadBodyAsync(request), BaseUrl(request)), statusCode: 201));
app.MapGet("/invoices/drafts/{number:int}", (int number, HttpRequest request) => store.GetDraft(number, BaseUrl(request)));
app.MapPut("/invoices/drafts/{number:int}", async (int number, HttpRequest request) =>
    store.UpdateDraft(number, await ReadBodyAsync(request), BaseUrl(request)));
app.MapDelete("/invoices/drafts/{number:int}", (int number) => store.DeleteDraft(number));
app.MapGet("/invoices/drafts/{number:int}/pdf", (int number) =>
    Pdf(store.GetSelf()["company"]?.AsObject(), store.FindDocument("invoices/drafts", number), false, "draft invoice", number));

app.MapPost("/invoices/booked", async (HttpRequest request) =>
    Results.Json(store.Book(await ReadBodyAsync(request), BaseUrl(request)), statusCode: 201));
app.MapGet("/invoices/booked/{number:int}", (int number, HttpRequest request) => store.GetBooked(number, BaseUrl(request)));
app.MapGet("/invoices/booked/{number:int}/pdf", (int number) =>
    Pdf(store.GetSelf()["company"]?.AsObject(), store.FindDocument("invoices/booked", number), true, "booked invoice", number));

app.MapPost("/stand-in/invoices/booked/{number:int}/payments", async (int number, HttpRequest request) =>
{
    decimal? amount = null;
    if (request.ContentLength is > 0 || request.Headers.TransferEncoding.Count > 0)
    {
        var body = await ReadBodyAsync(request);
        if (body["amount"] != null)
            amount = AgreementStore.Dec(body["amount"]);
    }

    return store.RegisterPayment(number, amount, BaseUrl(request));
});
app.MapGet("/stand-in/state", (HttpRequest request) => store.GetState(BaseUrl(request)));

// lists and searches: the collection name alone or with the parameters glued onto it (see the header)
app.MapFallback("{**path}", (HttpRequest request) =>
{
    var path = (request.Path.Value ?? string.Empty).Trim('/');
    var collection = AgreementStore.FindCollection(path);
    if (collection != null && HttpMethods.IsGet(request.Method))
        return Results.Json(store.GetPage(collection, BaseUrl(request)));

    throw new ApiError(collection != null ? 405 : 404, collection != null ? "MethodNotAllowed" : "NotFound",
        string.Format(CultureInfo.InvariantCulture, "No endpoint answers {0} {1}.", request.Method, request.Path),
        "See the endpoint list at the top of the stand-in's Program.cs.");
});

app.Run();
