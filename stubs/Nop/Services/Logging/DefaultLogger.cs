// Stand-in for the nopCommerce host: the host's log, written to the Log table.
using Nop.Core.Domain.Logging;
using Nop.Data;

namespace Nop.Services.Logging;

public partial class DefaultLogger : ILogger
{
    private readonly IRepository<Log> _logRepository;

    public DefaultLogger(IRepository<Log> logRepository)
    {
        _logRepository = logRepository;
    }

    protected virtual async Task InsertLogAsync(LogLevel logLevel, string message, Exception exception)
    {
        // Unlike nopCommerce, this stub records no IP address, page URL or customer with the
        // entry.
        await _logRepository.InsertAsync(new Log
        {
            LogLevel = logLevel,
            ShortMessage = message,
            FullMessage = exception?.ToString() ?? string.Empty,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    public virtual Task WarningAsync(string message, Exception exception = null) =>
        InsertLogAsync(LogLevel.Warning, message, exception);

    public virtual Task ErrorAsync(string message, Exception exception = null) =>
        InsertLogAsync(LogLevel.Error, message, exception);
}
