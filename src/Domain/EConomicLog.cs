/*
 * Holds one integration log row. LogType and LogLevel cast to and from the integer ids beside
 * them, so setting either side changes the same id.
 */
using Nop.Core;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Domain;

/// <summary>
/// One entry of the integration log.
/// </summary>
public class EConomicLog : BaseEntity
{
    public int StoreId { get; set; }

    public int LogTypeId { get; set; }
    public EConomicLogType LogType { get => (EConomicLogType)LogTypeId; set => LogTypeId = (int)value; }

    public int LogLevelId { get; set; }
    public EConomicLogLevel LogLevel { get => (EConomicLogLevel)LogLevelId; set => LogLevelId = (int)value; }

    /// <summary>
    /// OrderId 0 marks an entry without an order; the log list looks up orders only for ids above
    /// 0.
    /// </summary>
    public int OrderId { get; set; }
    public string Sku { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
