// Stand-in for the nopCommerce host: message templates, e-mail accounts and their settings, queued e-mails, written from the plug-in's calls and the host's needs.
using Nop.Core.Configuration;

namespace Nop.Core.Domain.Messages;

public partial class MessageTemplate : BaseEntity
{
    public string Name { get; set; }
    public string BccEmailAddresses { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public bool IsActive { get; set; }
    public int AttachedDownloadId { get; set; }
    public int EmailAccountId { get; set; }
}

public partial class EmailAccount : BaseEntity
{
    public string Email { get; set; }
    public string DisplayName { get; set; }
    public string Host { get; set; }
    public int Port { get; set; }
}

public partial class EmailAccountSettings : ISettings
{
    public int DefaultEmailAccountId { get; set; }
}

public static partial class MessageTemplateSystemNames
{
    public const string OrderCompletedCustomerNotification = "OrderCompleted.CustomerNotification";
}

/// <summary>
/// An e-mail waiting to be sent
/// </summary>
public partial class QueuedEmail : BaseEntity
{
    /// <summary>
    /// nopCommerce's QueuedEmail also has a CC list, a priority, a count of send tries and a
    /// not-before date, none of which this stub keeps.
    /// </summary>
    public string From { get; set; }
    public string FromName { get; set; }
    public string To { get; set; }
    public string ToName { get; set; }
    public string ReplyTo { get; set; }
    public string ReplyToName { get; set; }
    public string Bcc { get; set; }
    public string Subject { get; set; }
    public string Body { get; set; }
    public string AttachmentFilePath { get; set; }
    public string AttachmentFileName { get; set; }
    public int AttachedDownloadId { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? SentOnUtc { get; set; }
    public int EmailAccountId { get; set; }
}
