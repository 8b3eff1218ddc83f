// Stand-in for the nopCommerce host: message templates, tokens, e-mail sending, e-mail accounts and admin notifications, written from the plug-in's calls and the host's needs.
using Nop.Core;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace Nop.Services.Messages;

public partial interface IMessageTemplateService
{
    Task<IList<MessageTemplate>> GetMessageTemplatesByNameAsync(string messageTemplateName, int? storeId = null);

    Task InsertMessageTemplateAsync(MessageTemplate messageTemplate);

    Task DeleteMessageTemplateAsync(MessageTemplate messageTemplate);
}

public partial interface IMessageTokenProvider
{
    Task AddStoreTokensAsync(IList<Token> tokens, Store store, EmailAccount emailAccount, int languageId);

    Task AddOrderTokensAsync(IList<Token> tokens, Order order, int languageId);

    Task AddCustomerTokensAsync(IList<Token> tokens, int customerId);
}

public partial interface IWorkflowMessageService
{
    /// <summary>
    /// Fills the template with the tokens and queues the e-mail; returns the queued e-mail's identifier
    /// </summary>
    Task<int> SendNotificationAsync(MessageTemplate messageTemplate, EmailAccount emailAccount, int languageId,
        IList<Token> tokens, string toEmailAddress, string toName,
        string attachmentFilePath = null, string attachmentFileName = null,
        string replyToEmailAddress = null, string replyToName = null,
        string fromEmail = null, string fromName = null, string subject = null);
}

public partial interface IEmailAccountService
{
    Task<EmailAccount> GetEmailAccountByIdAsync(int emailAccountId);

    Task<IList<EmailAccount>> GetAllEmailAccountsAsync();
}

/// <summary>
/// The queued e-mails (the host's own service: it shows them)
/// </summary>
public partial interface IQueuedEmailService
{
    Task InsertQueuedEmailAsync(QueuedEmail queuedEmail);

    /// <summary>
    /// Gets the queued e-mails, newest first
    /// </summary>
    Task<IPagedList<QueuedEmail>> SearchEmailsAsync(int pageIndex = 0, int pageSize = int.MaxValue);
}

/// <summary>
/// Messages shown to the admin on the next page
/// </summary>
public partial interface INotificationService
{
    void SuccessNotification(string message, bool encode = true);

    void WarningNotification(string message, bool encode = true);

    void ErrorNotification(string message, bool encode = true);

    Task ErrorNotificationAsync(Exception exception, bool logException = true);

    // the host's members

    /// <summary>
    /// Gets the messages waiting to be shown and forgets them (the layout shows them once)
    /// </summary>
    IList<NotifyData> TakeNotifications();
}

public enum NotifyType
{
    Success,
    Error,
    Warning
}

/// <summary>
/// A message waiting to be shown to the admin
/// </summary>
public partial class NotifyData
{
    public NotifyType Type { get; set; }

    public string Message { get; set; }

    /// <summary>
    /// Gets or sets whether the message must be HTML-encoded when shown
    /// </summary>
    public bool Encode { get; set; } = true;
}

/// <summary>
/// A placeholder of a message template ("%Order.OrderNumber%") and its value
/// </summary>
public sealed partial class Token
{
    public Token(string key, object value, bool neverHtmlEncoded = false)
    {
        Key = key;
        Value = value;
        NeverHtmlEncoded = neverHtmlEncoded;
    }

    public string Key { get; }

    public object Value { get; }

    public bool NeverHtmlEncoded { get; }

    public override string ToString() => $"{Key}: {Value}";
}
