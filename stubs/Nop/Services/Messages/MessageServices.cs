// Stand-in for the nopCommerce host: message templates, tokens, queued e-mails, e-mail accounts and admin notifications.
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Helpers;
using Nop.Services.Logging;

namespace Nop.Services.Messages;

public partial class MessageTemplateService : IMessageTemplateService
{
    private readonly IRepository<MessageTemplate> _messageTemplateRepository;

    public MessageTemplateService(IRepository<MessageTemplate> messageTemplateRepository)
    {
        _messageTemplateRepository = messageTemplateRepository;
    }

    /// <summary>
    /// Gets the templates of the name (the host maps no template to stores: every store sees every template)
    /// </summary>
    public virtual async Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null)
    {
        if (string.IsNullOrWhiteSpace(messageTemplateName))
            throw new ArgumentException(nameof(messageTemplateName));

        return await _messageTemplateRepository.GetAllAsync(query => query
            .Where(template => template.Name == messageTemplateName).OrderBy(template => template.Id));
    }

    public virtual Task InsertMessageTemplateAsync(MessageTemplate messageTemplate) => _messageTemplateRepository.InsertAsync(messageTemplate);

    public virtual Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate) => _messageTemplateRepository.DeleteAsync(messageTemplate);
}

/// <summary>
/// Adds the store's, order's and customer's tokens
/// </summary>
public partial class MessageTokenProvider : IMessageTokenProvider
{
    private readonly IAddressService _addressService;
    private readonly ICustomerService _customerService;
    private readonly IDateTimeHelper _dateTimeHelper;
    private readonly IWebHelper _webHelper;

    public MessageTokenProvider(IAddressService addressService,
        ICustomerService customerService,
        IDateTimeHelper dateTimeHelper,
        IWebHelper webHelper)
    {
        _addressService = addressService;
        _customerService = customerService;
        _dateTimeHelper = dateTimeHelper;
        _webHelper = webHelper;
    }

    public virtual Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId)
    {
        ArgumentNullException.ThrowIfNull(tokens);

        var url = string.IsNullOrEmpty(store?.Url) ? _webHelper.GetStoreLocation() : store.Url;
        // Only these four store tokens are added, with the store name unlocalized; nopCommerce
        // adds more, such as the company address and phone number.
        tokens.Add(new Token("Store.Name", store?.Name ?? string.Empty));
        tokens.Add(new Token("Store.URL", url, true));
        tokens.Add(new Token("Store.Email", emailAccount?.Email ?? string.Empty));
        tokens.Add(new Token("Store.CompanyName", store?.CompanyName ?? string.Empty));

        return Task.CompletedTask;
    }

    public virtual async Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId)
    {
        ArgumentNullException.ThrowIfNull(tokens);
        ArgumentNullException.ThrowIfNull(order);

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        // The creation date goes to the server's local time and prints in the invariant culture;
        // nopCommerce uses the customer's time zone and the language's culture.
        var createdOn = await _dateTimeHelper.ConvertToUserTimeAsync(order.CreatedOnUtc, DateTimeKind.Utc);

        tokens.Add(new Token("Order.OrderId", order.Id));
        tokens.Add(new Token("Order.OrderNumber", string.IsNullOrEmpty(order.CustomOrderNumber)
            ? order.Id.ToString(CultureInfo.InvariantCulture) : order.CustomOrderNumber));
        tokens.Add(new Token("Order.CustomerFullName", $"{billingAddress?.FirstName} {billingAddress?.LastName}".Trim()));
        tokens.Add(new Token("Order.CustomerEmail", billingAddress?.Email ?? string.Empty));
        tokens.Add(new Token("Order.BillingFirstName", billingAddress?.FirstName ?? string.Empty));
        tokens.Add(new Token("Order.BillingLastName", billingAddress?.LastName ?? string.Empty));
        tokens.Add(new Token("Order.BillingCompany", billingAddress?.Company ?? string.Empty));
        tokens.Add(new Token("Order.VatNumber", order.VatNumber ?? string.Empty));
        tokens.Add(new Token("Order.CreatedOn", createdOn.ToString("D", CultureInfo.InvariantCulture)));
        // The total is a plain number to two decimals followed by the currency code; nopCommerce
        // formats it with its price formatter in the customer's currency.
        tokens.Add(new Token("Order.OrderTotal",
            $"{(order.OrderTotal * (order.CurrencyRate == decimal.Zero ? 1 : order.CurrencyRate)).ToString("0.00", CultureInfo.InvariantCulture)} {order.CustomerCurrencyCode}".Trim()));
        tokens.Add(new Token("Order.PaymentMethod", order.PaymentMethodSystemName ?? string.Empty));
        tokens.Add(new Token("Order.ShippingMethod", order.ShippingMethod ?? string.Empty));
        tokens.Add(new Token("Order.OrderURLForCustomer",
            $"{_webHelper.GetStoreLocation()}orderdetails/{order.Id.ToString(CultureInfo.InvariantCulture)}", true));
    }

    public virtual async Task AddCustomerTokensAsync(IList<Token> tokens, int customerId)
    {
        ArgumentNullException.ThrowIfNull(tokens);

        var customer = await _customerService.GetCustomerByIdAsync(customerId);
        // Only these customer tokens are added; nopCommerce adds others, such as the password
        // recovery URL.
        tokens.Add(new Token("Customer.Email", customer?.Email ?? string.Empty));
        tokens.Add(new Token("Customer.Username", customer?.Username ?? string.Empty));
        tokens.Add(new Token("Customer.FullName", $"{customer?.FirstName} {customer?.LastName}".Trim()));
        tokens.Add(new Token("Customer.FirstName", customer?.FirstName ?? string.Empty));
        tokens.Add(new Token("Customer.LastName", customer?.LastName ?? string.Empty));
    }
}

/// <summary>
/// Fills templates with tokens and queues the e-mails
/// </summary>
public partial class WorkflowMessageService : IWorkflowMessageService
{
    private readonly IQueuedEmailService _queuedEmailService;

    public WorkflowMessageService(IQueuedEmailService queuedEmailService)
    {
        _queuedEmailService = queuedEmailService;
    }

    /// <summary>
    /// Replaces every %Key% of the template by the token's value (HTML-encoded in the body unless the token says otherwise)
    /// </summary>
    protected virtual string ReplaceTokens(string template, IEnumerable<Token> tokens, bool htmlEncode)
    {
        if (string.IsNullOrEmpty(template))
            return template ?? string.Empty;

        foreach (var token in tokens)
        {
            var value = Convert.ToString(token.Value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (htmlEncode && !token.NeverHtmlEncoded)
                value = WebUtility.HtmlEncode(value);

            // Matching here always ignores case; nopCommerce's tokenizer does so only when its
            // case-invariant replacement setting is on.
            template = template.Replace($"%{token.Key}%", value, StringComparison.InvariantCultureIgnoreCase);
        }

        return template;
    }

    public virtual async Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
        IList<Token> tokens, string toEmailAddress, string toName,
        string attachmentFilePath = null, string attachmentFileName = null,
        string replyToEmailAddress = null, string replyToName = null,
        string fromEmail = null, string fromName = null, string subject = null)
    {
        ArgumentNullException.ThrowIfNull(messageTemplate);
        ArgumentNullException.ThrowIfNull(emailAccount);
        tokens ??= new List<Token>();

        // Unlike nopCommerce, this stub sets no send delay or priority from the template, and it
        // uses the template's subject and body unlocalized.
        var email = new QueuedEmail
        {
            From = string.IsNullOrEmpty(fromEmail) ? emailAccount.Email : fromEmail,
            FromName = string.IsNullOrEmpty(fromName) ? emailAccount.DisplayName : fromName,
            To = toEmailAddress,
            ToName = toName,
            ReplyTo = replyToEmailAddress,
            ReplyToName = replyToName,
            Bcc = messageTemplate.BccEmailAddresses,
            Subject = ReplaceTokens(string.IsNullOrEmpty(subject) ? messageTemplate.Subject : subject, tokens, false),
            Body = ReplaceTokens(messageTemplate.Body, tokens, true),
            AttachmentFilePath = attachmentFilePath,
            AttachmentFileName = attachmentFileName,
            AttachedDownloadId = messageTemplate.AttachedDownloadId,
            CreatedOnUtc = DateTime.UtcNow,
            EmailAccountId = emailAccount.Id
        };

        await _queuedEmailService.InsertQueuedEmailAsync(email);
        return email.Id;
    }
}

public partial class QueuedEmailService : IQueuedEmailService
{
    private readonly IRepository<QueuedEmail> _queuedEmailRepository;

    public QueuedEmailService(IRepository<QueuedEmail> queuedEmailRepository)
    {
        _queuedEmailRepository = queuedEmailRepository;
    }

    public virtual Task InsertQueuedEmailAsync(QueuedEmail queuedEmail) => _queuedEmailRepository.InsertAsync(queuedEmail);

    /// <summary>
    /// Takes no filters here and always orders newest first; nopCommerce filters by addresses,
    /// dates and send state, and orders newest first only when asked.
    /// </summary>
    public virtual Task<IPagedList<QueuedEmail>> SearchEmailsAsync(int pageIndex = 0, int pageSize = int.MaxValue) =>
        _queuedEmailRepository.GetAllPagedAsync(query => query.OrderByDescending(email => email.CreatedOnUtc).ThenByDescending(email => email.Id),
            pageIndex, pageSize);
}

public partial class EmailAccountService : IEmailAccountService
{
    private readonly IRepository<EmailAccount> _emailAccountRepository;

    public EmailAccountService(IRepository<EmailAccount> emailAccountRepository)
    {
        _emailAccountRepository = emailAccountRepository;
    }

    public virtual Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId) => _emailAccountRepository.GetByIdAsync(emailAccountId);

    public virtual Task<IList<EmailAccount>> GetAllEmailAccountsAsync() =>
        _emailAccountRepository.GetAllAsync(query => query.OrderBy(account => account.Id));
}

/// <summary>
/// Keeps the admin's messages in TempData (key "nop.notifications") so they survive a redirect; without a request, in memory
/// </summary>
public partial class NotificationService : INotificationService
{
    public const string NotificationListKey = "nop.notifications";

    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ILogger _logger;
    private readonly ITempDataDictionaryFactory _tempDataDictionaryFactory;
    private readonly List<NotifyData> _withoutRequest = new();

    public NotificationService(IHttpContextAccessor httpContextAccessor,
        ILogger logger,
        ITempDataDictionaryFactory tempDataDictionaryFactory = null)
    {
        _httpContextAccessor = httpContextAccessor;
        _logger = logger;
        _tempDataDictionaryFactory = tempDataDictionaryFactory;
    }

    protected virtual ITempDataDictionary GetTempData()
    {
        var httpContext = _httpContextAccessor?.HttpContext;
        return httpContext == null || _tempDataDictionaryFactory == null ? null : _tempDataDictionaryFactory.GetTempData(httpContext);
    }

    protected virtual void PrepareTempData(NotifyType type, string message, bool encode)
    {
        var notification = new NotifyData { Type = type, Message = message, Encode = encode };
        var tempData = GetTempData();
        if (tempData == null)
        {
            // Without a request, messages stay in this instance's list until taken; nopCommerce
            // has no such fallback and always writes to TempData.
            _withoutRequest.Add(notification);
            return;
        }

        var messages = tempData.TryGetValue(NotificationListKey, out var stored) && stored is string json
            ? JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>()
            : new List<NotifyData>();
        messages.Add(notification);
        tempData[NotificationListKey] = JsonConvert.SerializeObject(messages);
    }

    public virtual void SuccessNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Success, message, encode);

    public virtual void WarningNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Warning, message, encode);

    public virtual void ErrorNotification(string message, bool encode = true) => PrepareTempData(NotifyType.Error, message, encode);

    public virtual async Task ErrorNotificationAsync(Exception exception, bool logException = true)
    {
        if (exception == null)
            return;

        if (logException)
            await _logger.ErrorAsync(exception.Message, exception);

        ErrorNotification(exception.Message);
    }

    public virtual IList<NotifyData> TakeNotifications()
    {
        var tempData = GetTempData();
        var messages = new List<NotifyData>(_withoutRequest);
        _withoutRequest.Clear();

        if (tempData != null && tempData.TryGetValue(NotificationListKey, out var stored) && stored is string json)
        {
            messages.AddRange(JsonConvert.DeserializeObject<List<NotifyData>>(json) ?? new List<NotifyData>());
            tempData.Remove(NotificationListKey);
        }

        return messages;
    }
}
