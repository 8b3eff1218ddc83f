// Stand-in for the nopCommerce host: the host's log, written from the plug-in's calls and the host's needs.
using Nop.Core;
using Nop.Core.Domain.Logging;

namespace Nop.Services.Logging;

/// <summary>
/// Writes to the host's log
/// </summary>
public partial interface ILogger
{
    Task InformationAsync(string message, Exception exception = null);

    Task WarningAsync(string message, Exception exception = null);

    Task ErrorAsync(string message, Exception exception = null);

    // the host's members

    /// <summary>
    /// Gets the log's records, newest first
    /// </summary>
    Task<IPagedList<Log>> GetAllLogsAsync(int pageIndex = 0, int pageSize = int.MaxValue);
}
