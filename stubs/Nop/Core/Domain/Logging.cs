// Stand-in for the nopCommerce host: the host's log records (the plug-in imports Nop.Core.Domain.Logging but takes no type from it).
namespace Nop.Core.Domain.Logging;

public enum LogLevel
{
    Debug = 10,
    Information = 20,
    Warning = 30,
    Error = 40,
    Fatal = 50
}

/// <summary>
/// A record of the host's log
/// </summary>
public partial class Log : BaseEntity
{
    public int LogLevelId { get; set; }
    public string ShortMessage { get; set; }
    public string FullMessage { get; set; }
    public int? CustomerId { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    public LogLevel LogLevel
    {
        get => (LogLevel)LogLevelId;
        set => LogLevelId = (int)value;
    }
}
