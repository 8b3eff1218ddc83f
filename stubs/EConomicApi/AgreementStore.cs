/*
 * Stand-in for the data behind the e-conomic REST server: one agreement held in memory. It is seeded
 * with what a new agreement has (company, layouts, payment terms, units, product groups with their
 * sales accounts, customer groups, VAT zones, currencies) and keeps the customers, products, draft and
 * booked invoices that the client creates. Documents are kept as the JSON the client sent; the store
 * only adds numbers, totals, booking data and links.
 */
using System.Globalization;
using System.Text.Json.Nodes;

namespace EConomicApi;

/// <summary>
/// An error answer in the REST API's shape: { message, errorCode, developerHint, logId, errors }.
/// </summary>
public class ApiError : Exception
{
    public ApiError(int status, string errorCode, string message, string developerHint = null, JsonObject errors = null)
        : base(message)
    {
        Status = status;
        ErrorCode = errorCode;
        DeveloperHint = developerHint;
        Errors = errors;
    }

    public int Status { get; }

    public string ErrorCode { get; }

    public string DeveloperHint { get; }

    public JsonObject Errors { get; }

    public JsonObject ToJson()
    {
        var json = new JsonObject
        {
            ["message"] = Message,
            ["errorCode"] = ErrorCode,
            ["developerHint"] = DeveloperHint ?? Message,
            ["logId"] = Guid.NewGuid().ToString("N"),
            ["httpStatusCode"] = Status
        };
        if (Errors != null)
            json["errors"] = Errors;

        return json;
    }
}

/// <summary>
/// A stored answer for a request with an idempotency key.
/// </summary>
public record StoredAnswer(int Status, string ContentType, byte[] Body);

public class AgreementStore
{
    /// <summary>The collections a list or search request may name, longest first.</summary>
    public static readonly string[] CollectionNames =
    {
        "invoices/drafts", "invoices/booked", "customer-groups", "product-groups", "payment-terms",
        "currencies", "customers", "vat-zones", "products", "layouts", "units"
    };

    private const string Seed = """
    {
      "self": {
        "agreementNumber": 1234567,
        "agreementType": { "agreementTypeNumber": 1, "name": "Standard", "subscriptionPlanLevel": "Basis" },
        "userName": "Stand-in Bruger",
        "signupDate": "2025-01-01",
        "user": { "loginId": "standin", "email": "bruger@stand-in.invalid", "name": "Stand-in Bruger",
                  "language": { "culture": "da-DK", "name": "Danish" } },
        "company": { "name": "Stand-in Webshop ApS", "addressLine1": "Testvej 1", "zip": "8000", "city": "Aarhus C",
                     "country": "Danmark", "email": "regnskab@stand-in.invalid", "phoneNumber": "12345678",
                     "companyIdentificationNumber": "12345678" },
        "settings": { "baseCurrency": "DKK", "defaultPaymentTerm": "1" },
        "application": { "appNumber": 1, "name": "Stand-in shop integration", "appPublicToken": "stand-in-public",
                         "created": "2025-01-01" },
        "modules": [ { "moduleNumber": 1, "name": "Faktura" } ],
        "canSendElectronicInvoice": false
      },
      "layouts": [
        { "layoutNumber": 19, "name": "Standard faktura" },
        { "layoutNumber": 20, "name": "Standard faktura engelsk" }
      ],
      "payment-terms": [
        { "paymentTermsNumber": 1, "name": "Netto 14 dage", "description": "Netto 14 dage", "paymentTermsType": "net", "daysOfCredit": 14 },
        { "paymentTermsNumber": 2, "name": "Kontant", "description": "Betalt kontant", "paymentTermsType": "paidInCash", "daysOfCredit": 0,
          "contraAccountForPrepaidAmount": { "accountNumber": 5820, "name": "Bank" } }
      ],
      "units": [
        { "unitNumber": 1, "name": "stk." },
        { "unitNumber": 2, "name": "timer" }
      ],
      "product-groups": [
        { "productGroupNumber": 1, "name": "Varer med moms", "inventoryEnabled": false },
        { "productGroupNumber": 2, "name": "Varer uden moms", "inventoryEnabled": false }
      ],
      "customer-groups": [
        { "customerGroupNumber": 1, "name": "Indenlandske kunder", "account": { "accountNumber": 5600, "name": "Debitorer Danmark" } },
        { "customerGroupNumber": 2, "name": "Udenlandske kunder", "account": { "accountNumber": 5610, "name": "Debitorer udland" } }
      ],
      "vat-zones": [
        { "vatZoneNumber": 1, "name": "Domestic", "enabledForCustomer": true, "enabledForSupplier": true },
        { "vatZoneNumber": 2, "name": "EU", "enabledForCustomer": true, "enabledForSupplier": true },
        { "vatZoneNumber": 3, "name": "Abroad", "enabledForCustomer": true, "enabledForSupplier": true },
        { "vatZoneNumber": 4, "name": "Domestic exempt", "enabledForCustomer": true, "enabledForSupplier": true }
      ],
      "currencies": [
        { "code": "DKK", "name": "Danske kroner" },
        { "code": "EUR", "name": "Euro" },
        { "code": "SEK", "name": "Svenske kroner" },
        { "code": "NOK", "name": "Norske kroner" },
        { "code": "USD", "name": "US dollar" },
        { "code": "GBP", "name": "Britiske pund" }
      ]
    }
    """;

    /// <summary>The sales account of each product group per VAT zone; only the VAT group's domestic account carries VAT.</summary>
    private const string SalesAccountsSeed = """
    {
      "1": [
        { "vatZone": { "vatZoneNumber": 1 }, "salesAccount": { "accountNumber": 1010, "name": "Salg af varer m/moms", "vatAccount": { "vatCode": "U25" } } },
        { "vatZone": { "vatZoneNumber": 2 }, "salesAccount": { "accountNumber": 1020, "name": "Salg af varer til EU" } },
        { "vatZone": { "vatZoneNumber": 3 }, "salesAccount": { "accountNumber": 1030, "name": "Salg af varer til udlandet" } },
        { "vatZone": { "vatZoneNumber": 4 }, "salesAccount": { "accountNumber": 1040, "name": "Momsfrit salg" } }
      ],
      "2": [
        { "vatZone": { "vatZoneNumber": 1 }, "salesAccount": { "accountNumber": 1050, "name": "Salg uden moms" } },
        { "vatZone": { "vatZoneNumber": 2 }, "salesAccount": { "accountNumber": 1050, "name": "Salg uden moms" } },
        { "vatZone": { "vatZoneNumber": 3 }, "salesAccount": { "accountNumber": 1050, "name": "Salg uden moms" } },
        { "vatZone": { "vatZoneNumber": 4 }, "salesAccount": { "accountNumber": 1050, "name": "Salg uden moms" } }
      ]
    }
    """;

    private static readonly Dictionary<string, decimal> VatCodeRates = new() { ["U25"] = 25m };

    /// <summary>Exchange rates (per 100 units) into the base currency DKK.</summary>
    private static readonly Dictionary<string, decimal> ExchangeRates = new(StringComparer.OrdinalIgnoreCase)
    {
        ["DKK"] = 100m, ["EUR"] = 746.00m, ["SEK"] = 68.00m, ["NOK"] = 64.00m, ["USD"] = 690.00m, ["GBP"] = 870.00m
    };

    private readonly object _sync = new();
    private readonly JsonObject _seed = JsonNode.Parse(Seed)!.AsObject();
    private readonly JsonObject _salesAccounts = JsonNode.Parse(SalesAccountsSeed)!.AsObject();
    private readonly SortedDictionary<int, JsonObject> _customers = new();
    private readonly SortedDictionary<string, JsonObject> _products = new(StringComparer.Ordinal);
    private readonly SortedDictionary<int, JsonObject> _drafts = new();
    private readonly SortedDictionary<int, JsonObject> _booked = new();
    private readonly Dictionary<string, StoredAnswer> _answers = new();
    private int _nextDraftNumber = 1;
    private int _nextBookedNumber = 10001;

    #region Reference data

    public JsonObject GetSelf()
    {
        lock (_sync)
            return _seed["self"]!.DeepClone().AsObject();
    }

    /// <summary>
    /// The VAT rate of a line: the VAT code of the product group's sales account in the document's VAT zone.
    /// </summary>
    private decimal GetVatRate(int vatZoneNumber, int? productGroupNumber)
    {
        if (productGroupNumber is not int group ||
            _salesAccounts[group.ToString(CultureInfo.InvariantCulture)] is not JsonArray accounts)
            return 0m;

        var account = accounts.FirstOrDefault(item => Int(item?["vatZone"]?["vatZoneNumber"]) == vatZoneNumber);
        var vatCode = account?["salesAccount"]?["vatAccount"]?["vatCode"]?.GetValue<string>();
        return vatCode != null && VatCodeRates.TryGetValue(vatCode, out var rate) ? rate : 0m;
    }

    private bool ListHas(string list, string numberProperty, int? number)
    {
        return number.HasValue && _seed[list]!.AsArray().Any(item => Int(item?[numberProperty]) == number);
    }

    #endregion

    #region Collections

    /// <summary>
    /// Finds the collection that a list or search path names: the name alone, or the name with the
    /// parameters glued straight onto it. Returns null for anything else.
    /// </summary>
    public static string FindCollection(string path)
    {
        return CollectionNames.FirstOrDefault(name => path == name ||
            path.StartsWith(name, StringComparison.Ordinal) && path[name.Length] != '/');
    }

    /// <summary>
    /// The whole collection as one page (no next page).
    /// </summary>
    public JsonObject GetPage(string name, string baseUrl)
    {
        JsonArray items;
        lock (_sync)
        {
            items = name switch
            {
                "customers" => new JsonArray(_customers.Values.Select(item => (JsonNode)item.DeepClone()).ToArray()),
                "products" => new JsonArray(_products.Values.Select(item => (JsonNode)item.DeepClone()).ToArray()),
                "invoices/drafts" => new JsonArray(_drafts.Values.Select(item => (JsonNode)WithLinks(item, baseUrl, "invoices/drafts", "draftInvoiceNumber")).ToArray()),
                "invoices/booked" => new JsonArray(_booked.Values.Select(item => (JsonNode)WithLinks(item, baseUrl, "invoices/booked", "bookedInvoiceNumber")).ToArray()),
                _ => _seed[name]!.DeepClone().AsArray()
            };
        }

        var self = baseUrl + name;
        // Every page block here is fixed: skipPages is 0, pageSize and maxPageSizeAllowed are
        // 1000, the first and last page share one link, and results always equals
        // resultsWithoutFilter. Only the collection name reaches this method, so any skippages,
        // pagesize or filter parameters glued onto the path have no effect. The real REST API
        // splits results into pages (20 by default) and applies the filter.
        return new JsonObject
        {
            ["collection"] = items,
            ["pagination"] = new JsonObject
            {
                ["skipPages"] = 0,
                ["pageSize"] = 1000,
                ["maxPageSizeAllowed"] = 1000,
                ["results"] = items.Count,
                ["resultsWithoutFilter"] = items.Count,
                ["firstPage"] = self,
                ["lastPage"] = self
            },
            ["self"] = self
        };
    }

    /// <summary>
    /// Everything the client created, for tests and tries.
    /// </summary>
    public JsonObject GetState(string baseUrl)
    {
        return new JsonObject
        {
            ["customers"] = GetPage("customers", baseUrl)["collection"]!.DeepClone(),
            ["products"] = GetPage("products", baseUrl)["collection"]!.DeepClone(),
            ["drafts"] = GetPage("invoices/drafts", baseUrl)["collection"]!.DeepClone(),
            ["booked"] = GetPage("invoices/booked", baseUrl)["collection"]!.DeepClone()
        };
    }

    #endregion

    #region Customers and products

    public JsonObject GetCustomer(int customerNumber)
    {
        lock (_sync)
            return _customers.TryGetValue(customerNumber, out var customer)
                ? customer.DeepClone().AsObject()
                : throw NotFound("customer", customerNumber.ToString(CultureInfo.InvariantCulture));
    }

    public JsonObject CreateCustomer(JsonObject customer)
    {
        lock (_sync)
        {
            var errors = new JsonObject();
            var number = Int(customer["customerNumber"]);
            if (number is <= 0)
                AddError(errors, "customerNumber", "The customer number must be greater than zero.");
            else if (number.HasValue && _customers.ContainsKey(number.Value))
                AddError(errors, "customerNumber", $"Customer number {number} is already in use.");
            if (string.IsNullOrWhiteSpace(Text(customer["name"])))
                AddError(errors, "name", "The customer must have a name.");
            CheckCurrency(errors, customer["currency"]);
            CheckReference(errors, customer, "customerGroup", "customer-groups", "customerGroupNumber", true);
            CheckReference(errors, customer, "paymentTerms", "payment-terms", "paymentTermsNumber", true);
            CheckReference(errors, customer, "vatZone", "vat-zones", "vatZoneNumber", true);
            CheckReference(errors, customer, "layout", "layouts", "layoutNumber", false);
            ThrowIfAny(errors, "The customer could not be created.");

            number ??= _customers.Count == 0 ? 1 : _customers.Keys.Max() + 1;
            customer["customerNumber"] = number;
            customer["barred"] ??= false;
            customer["balance"] ??= 0m;
            customer["dueAmount"] ??= 0m;
            customer["lastUpdated"] = Now();
            _customers[number.Value] = customer;
            return customer.DeepClone().AsObject();
        }
    }

    public JsonObject GetProduct(string productNumber)
    {
        lock (_sync)
            return _products.TryGetValue(productNumber, out var product)
                ? product.DeepClone().AsObject()
                : throw NotFound("product", productNumber);
    }

    public JsonObject CreateProduct(JsonObject product)
    {
        lock (_sync)
        {
            var errors = new JsonObject();
            var number = Text(product["productNumber"]);
            if (string.IsNullOrWhiteSpace(number))
                AddError(errors, "productNumber", "The product must have a product number.");
            else if (_products.ContainsKey(number))
                AddError(errors, "productNumber", $"Product number {number} is already in use.");
            if (string.IsNullOrWhiteSpace(Text(product["name"])))
                AddError(errors, "name", "The product must have a name.");
            CheckReference(errors, product, "productGroup", "product-groups", "productGroupNumber", true);
            CheckReference(errors, product, "unit", "units", "unitNumber", false);
            ThrowIfAny(errors, "The product could not be created.");

            product["barred"] ??= false;
            product["lastUpdated"] = Now();
            _products[number!] = product;
            return product.DeepClone().AsObject();
        }
    }

    #endregion

    #region Invoices

    public JsonObject GetDraft(int draftInvoiceNumber, string baseUrl)
    {
        lock (_sync)
            return _drafts.TryGetValue(draftInvoiceNumber, out var draft)
                ? WithLinks(draft, baseUrl, "invoices/drafts", "draftInvoiceNumber")
                : throw NotFound("draft invoice", draftInvoiceNumber.ToString(CultureInfo.InvariantCulture));
    }

    public JsonObject CreateDraft(JsonObject draft, string baseUrl)
    {
        lock (_sync)
        {
            PrepareDraft(draft, "The draft invoice could not be created.");
            var number = _nextDraftNumber++;
            draft["draftInvoiceNumber"] = number;
            _drafts[number] = draft;
            return WithLinks(draft, baseUrl, "invoices/drafts", "draftInvoiceNumber");
        }
    }

    /// <summary>
    /// Replaces a draft with the whole document sent (the number stays).
    /// </summary>
    public JsonObject UpdateDraft(int draftInvoiceNumber, JsonObject draft, string baseUrl)
    {
        lock (_sync)
        {
            if (!_drafts.ContainsKey(draftInvoiceNumber))
                throw NotFound("draft invoice", draftInvoiceNumber.ToString(CultureInfo.InvariantCulture));

            PrepareDraft(draft, "The draft invoice could not be updated.");
            draft["draftInvoiceNumber"] = draftInvoiceNumber;
            _drafts[draftInvoiceNumber] = draft;
            return WithLinks(draft, baseUrl, "invoices/drafts", "draftInvoiceNumber");
        }
    }

    public JsonObject DeleteDraft(int draftInvoiceNumber)
    {
        lock (_sync)
        {
            if (!_drafts.Remove(draftInvoiceNumber))
                throw NotFound("draft invoice", draftInvoiceNumber.ToString(CultureInfo.InvariantCulture));

            return new JsonObject { ["message"] = "Deleted draft invoice.", ["deletedCount"] = 1 };
        }
    }

    /// <summary>
    /// Books a draft (an invoice, or a credit note: a draft with negative lines): the draft is gone and a
    /// booked invoice with remainder = gross exists.
    /// </summary>
    public JsonObject Book(JsonObject request, string baseUrl)
    {
        lock (_sync)
        {
            var draftNumber = Int(request["draftInvoice"]?["draftInvoiceNumber"]);
            if (draftNumber is not > 0)
                ThrowIfAny(AddError(new JsonObject(), "draftInvoice", "The draft invoice number is missing."), "The invoice could not be booked.");
            if (!_drafts.TryGetValue(draftNumber!.Value, out var draft))
                throw NotFound("draft invoice", draftNumber.Value.ToString(CultureInfo.InvariantCulture));

            var number = Int(request["bookWithNumber"]);
            if (number.HasValue && (number <= 0 || _booked.ContainsKey(number.Value)))
                ThrowIfAny(AddError(new JsonObject(), "bookWithNumber", $"Invoice number {number} cannot be used."), "The invoice could not be booked.");
            number ??= _nextBookedNumber;
            _nextBookedNumber = Math.Max(_nextBookedNumber, number.Value + 1);

            var booked = draft.DeepClone().AsObject();
            booked.Remove("draftInvoiceNumber");
            booked["bookedInvoiceNumber"] = number;
            booked["remainder"] = Dec(booked["grossAmount"]);
            booked["remainderInBaseCurrency"] = Dec(booked["grossAmountInBaseCurrency"]);
            booked["netAmountInBaseCurrency"] = ToBase(Dec(booked["netAmount"]), Dec(booked["exchangeRate"]));
            if (request["sendBy"] is JsonNode sendBy)
                booked["sent"] = sendBy.DeepClone();
            booked["lastUpdated"] = Now();

            _drafts.Remove(draftNumber.Value);
            _booked[number.Value] = booked;
            return WithLinks(booked, baseUrl, "invoices/booked", "bookedInvoiceNumber");
        }
    }

    public JsonObject GetBooked(int bookedInvoiceNumber, string baseUrl)
    {
        lock (_sync)
            return _booked.TryGetValue(bookedInvoiceNumber, out var booked)
                ? WithLinks(booked, baseUrl, "invoices/booked", "bookedInvoiceNumber")
                : throw NotFound("booked invoice", bookedInvoiceNumber.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The accountant registers a payment on a booked invoice: the remainder goes down by the amount
    /// (the whole remainder when no amount is given; a credit note is settled with a negative amount).
    /// </summary>
    public JsonObject RegisterPayment(int bookedInvoiceNumber, decimal? amount, string baseUrl)
    {
        lock (_sync)
        {
            if (!_booked.TryGetValue(bookedInvoiceNumber, out var booked))
                throw NotFound("booked invoice", bookedInvoiceNumber.ToString(CultureInfo.InvariantCulture));

            var remainder = Dec(booked["remainder"]);
            var paid = amount ?? remainder;
            var left = remainder - paid;
            if (remainder == 0m || Math.Sign(paid) != Math.Sign(remainder) || Math.Abs(paid) > Math.Abs(remainder))
                ThrowIfAny(AddError(new JsonObject(), "amount", $"The amount must lie between 0 and the remainder {remainder.ToString(CultureInfo.InvariantCulture)}."),
                    "The payment could not be registered.");

            booked["remainder"] = left;
            booked["remainderInBaseCurrency"] = ToBase(left, Dec(booked["exchangeRate"]));
            booked["lastUpdated"] = Now();
            return WithLinks(booked, baseUrl, "invoices/booked", "bookedInvoiceNumber");
        }
    }

    /// <summary>
    /// The document and its lines for a PDF, or null when no such draft or booked invoice exists.
    /// </summary>
    public JsonObject FindDocument(string kind, int number)
    {
        lock (_sync)
        {
            var documents = kind == "invoices/booked" ? _booked : _drafts;
            return documents.TryGetValue(number, out var document) ? document.DeepClone().AsObject() : null;
        }
    }

    /// <summary>
    /// Checks a draft and computes its totals: each line's net amount, grouped by VAT rate (from the VAT
    /// zone and the product group); VAT is rounded per rate.
    /// </summary>
    private void PrepareDraft(JsonObject draft, string failure)
    {
        var errors = new JsonObject();
        var customerNumber = Int(draft["customer"]?["customerNumber"]);
        if (customerNumber == null)
            AddError(errors, "customer", "The invoice must have a customer.");
        else if (!_customers.ContainsKey(customerNumber.Value))
            AddError(errors, "customer", $"Customer {customerNumber} does not exist.");
        if (draft["date"] == null)
            AddError(errors, "date", "The invoice must have a date.");
        if (draft["currency"] == null)
            AddError(errors, "currency", "The invoice must have a currency.");
        CheckCurrency(errors, draft["currency"]);
        CheckReference(errors, draft, "layout", "layouts", "layoutNumber", true);
        CheckReference(errors, draft, "paymentTerms", "payment-terms", "paymentTermsNumber", true);
        if (draft["recipient"] is not JsonObject recipient)
            AddError(errors, "recipient", "The invoice must have a recipient.");
        else
            CheckReference(errors, recipient, "vatZone", "vat-zones", "vatZoneNumber", true);

        var vatZone = Int(draft["recipient"]?["vatZone"]?["vatZoneNumber"]) ?? 0;
        var lines = draft["lines"] as JsonArray ?? new JsonArray();
        var rated = new List<(decimal Rate, decimal Net)>();
        foreach (var line in lines.OfType<JsonObject>())
        {
            // An empty product number is taken as a line without a product (no VAT).
            var productNumber = Text(line["product"]?["productNumber"]);
            int? productGroup = null;
            if (!string.IsNullOrEmpty(productNumber))
            {
                if (_products.TryGetValue(productNumber, out var product))
                    productGroup = Int(product["productGroup"]?["productGroupNumber"]);
                else
                    AddError(errors, "lines", $"Product {productNumber} does not exist.");
            }

            var rate = GetVatRate(vatZone, productGroup);
            var net = Round2((Dec(line["quantity"]) * Dec(line["unitNetPrice"])) * (1m - Dec(line["discountPercentage"]) / 100m));
            line["totalNetAmount"] = net;
            line["vatRate"] = rate;
            line["vatAmount"] = Round2(net * rate / 100m);
            rated.Add((rate, net));
        }
        ThrowIfAny(errors, failure);

        var netAmount = 0m;
        var vatAmount = 0m;
        foreach (var group in rated.GroupBy(item => item.Rate))
        {
            var groupNet = group.Sum(item => item.Net);
            netAmount += groupNet;
            vatAmount += Round2(groupNet * group.Key / 100m);
        }

        var currency = Text(draft["currency"]);
        var exchangeRate = draft["exchangeRate"] != null ? Dec(draft["exchangeRate"]) : ExchangeRates.GetValueOrDefault(currency, 100m);
        var grossAmount = netAmount + vatAmount;
        draft["exchangeRate"] = exchangeRate;
        draft["netAmount"] = netAmount;
        draft["vatAmount"] = vatAmount;
        draft["grossAmount"] = grossAmount;
        draft["grossAmountInBaseCurrency"] = ToBase(grossAmount, exchangeRate);
        draft["roundingAmount"] = 0m;
        if (draft["paymentTerms"] is JsonObject terms)
        {
            var termsNumber = Int(terms["paymentTermsNumber"]);
            terms["paymentTermsType"] ??= _seed["payment-terms"]!.AsArray()
                .FirstOrDefault(item => Int(item?["paymentTermsNumber"]) == termsNumber)?["paymentTermsType"]?.DeepClone();
        }
        draft["lastUpdated"] = Now();
    }

    private static JsonObject WithLinks(JsonObject document, string baseUrl, string path, string numberProperty)
    {
        var copy = document.DeepClone().AsObject();
        var url = $"{baseUrl}{path}/{Int(copy[numberProperty])}";
        copy["pdf"] = new JsonObject { ["download"] = url + "/pdf" };
        copy["self"] = url;
        return copy;
    }

    #endregion

    #region Idempotency

    public bool TryGetAnswer(string slot, out StoredAnswer answer)
    {
        lock (_sync)
            return _answers.TryGetValue(slot, out answer);
    }

    public void SaveAnswer(string slot, StoredAnswer answer)
    {
        lock (_sync)
            _answers.TryAdd(slot, answer);
    }

    #endregion

    #region Helpers

    private void CheckReference(JsonObject errors, JsonObject owner, string property, string list, string numberProperty, bool required)
    {
        var reference = owner[property];
        if (reference == null)
        {
            if (required)
                AddError(errors, property, $"The {property} is required.");
            return;
        }

        var number = Int(reference[numberProperty]);
        if (!ListHas(list, numberProperty, number))
            AddError(errors, property, $"The {property} {number} does not exist.");
    }

    private void CheckCurrency(JsonObject errors, JsonNode currency)
    {
        var code = Text(currency);
        if (code == null)
            return;

        if (!_seed["currencies"]!.AsArray().Any(item => string.Equals(Text(item?["code"]), code, StringComparison.OrdinalIgnoreCase)))
            AddError(errors, "currency", $"The currency {code} does not exist.");
    }

    private static JsonObject AddError(JsonObject errors, string property, string message)
    {
        if (errors[property] is not JsonObject entry)
            errors[property] = entry = new JsonObject { ["errors"] = new JsonArray() };

        entry["errors"]!.AsArray().Add(new JsonObject
        {
            ["propertyName"] = property,
            ["errorMessage"] = message,
            ["errorCode"] = "InvalidValue"
        });
        return errors;
    }

    private static void ThrowIfAny(JsonObject errors, string message)
    {
        if (errors.Count > 0)
            throw new ApiError(400, "ValidationError", message, "Correct the values named in errors.", errors);
    }

    private static ApiError NotFound(string what, string number)
    {
        return new ApiError(404, "NotFound", $"The {what} {number} was not found.", $"No {what} has the number {number}.");
    }

    public static int? Int(JsonNode node)
    {
        if (node is not JsonValue value)
            return null;
        if (value.TryGetValue<int>(out var number))
            return number;
        return value.TryGetValue<decimal>(out var fraction) && fraction == decimal.Truncate(fraction) ? (int)fraction : null;
    }

    public static decimal Dec(JsonNode node)
    {
        return node is JsonValue value && value.TryGetValue<decimal>(out var number) ? number : 0m;
    }

    public static string Text(JsonNode node)
    {
        return node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
    }

    private static decimal Round2(decimal value) => Math.Round(value, 2, MidpointRounding.AwayFromZero);

    private static decimal ToBase(decimal amount, decimal exchangeRate) => Round2(amount * (exchangeRate == 0m ? 100m : exchangeRate) / 100m);

    private static string Now() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

    #endregion
}
