// Stand-in for the nopCommerce host: the host's log, written from the plug-in's calls and the host's needs.

namespace Nop.Services.Logging;

/// <summary>
/// Writes to the host's log
/// </summary>
public partial interface ILogger
{
    Task WarningAsync(string message, Exception exception = null);

    Task ErrorAsync(string message, Exception exception = null);
}
