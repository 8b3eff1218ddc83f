/*
 * Keeps the integration log in a single repository. LogAsync filters entries by the configured log
 * mode before inserting, and SearchAsync builds one filtered, paged query. The delete methods
 * remove one entry, a set of ids, every entry, or entries older than the retention period.
 */
using LinqToDB;
using LinqToDB.Async;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services;

/// <summary>
/// Writes, reads and purges the integration log.
/// </summary>
public class EConomicLogService : IEConomicLogService
{
    #region Fields

    private readonly IRepository<EConomicLog> _logRepository;
    private readonly ISettingService _settingService;

    #endregion

    #region Ctor

    public EConomicLogService(IRepository<EConomicLog> logRepository,
        ISettingService settingService)
    {
        _logRepository = logRepository;
        _settingService = settingService;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Writes an entry unless the log mode drops its level; the details are cut to the maximum length.
    /// </summary>
    public virtual async Task LogAsync(EConomicIntegrationSettings settings, int storeId, EConomicLogType logType, EConomicLogLevel logLevel,
        string message, string details = null, int orderId = 0, string sku = null)
    {
        // Levels compare by their enum values: in WarningsAndErrors mode an entry below Warning is
        // dropped, and in ErrorsOnly mode a Warning is dropped too; any other mode writes every
        // level.
        if (settings.LogMode == IntegrationLogMode.WarningsAndErrors && logLevel < EConomicLogLevel.Warning
            || settings.LogMode == IntegrationLogMode.ErrorsOnly && logLevel < EConomicLogLevel.Error)
            return;

        // The repository receives the details already cut to MaxLoggedDetailsLength, and the
        // creation time is taken as UTC now.
        await _logRepository.InsertAsync(new EConomicLog
        {
            StoreId = storeId,
            LogType = logType,
            LogLevel = logLevel,
            OrderId = orderId,
            Sku = sku,
            Message = message,
            Details = CommonHelper.EnsureMaximumLength(details, EConomicDefaults.MaxLoggedDetailsLength),
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Searches the log, newest first; a null or 0 filter matches everything. The text is searched
    /// in the message, details and SKU.
    /// </summary>
    public virtual async Task<IPagedList<EConomicLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null, string searchText = null,
        int pageIndex = 0, int pageSize = int.MaxValue)
    {
        // Each filter below narrows the query only when its argument is set, and paging is applied
        // afterwards to the ordered result.
        return await _logRepository.GetAllPagedAsync(query =>
        {
            if (createdFromUtc.HasValue)
                query = query.Where(x => x.CreatedOnUtc >= createdFromUtc.Value);

            if (createdToUtc.HasValue)
                query = query.Where(x => x.CreatedOnUtc <= createdToUtc.Value);

            // A lifted comparison with null is false, so a null, zero or negative filter adds no
            // condition.
            if (storeId > 0)
                query = query.Where(x => x.StoreId == storeId.Value);

            if (logTypeId > 0)
                query = query.Where(x => x.LogTypeId == logTypeId.Value);

            if (logLevelId > 0)
                query = query.Where(x => x.LogLevelId == logLevelId.Value);

            if (orderId > 0)
                query = query.Where(x => x.OrderId == orderId.Value);

            if (!string.IsNullOrWhiteSpace(searchText))
            {
                // The trimmed text matches when it appears in any one of the message, the details
                // or the SKU.
                var text = searchText.Trim();
                query = query.Where(x => x.Message.Contains(text) || x.Details.Contains(text) || x.Sku.Contains(text));
            }

            // Id breaks ties between entries with the same timestamp, which keeps paging stable.
            return query.OrderByDescending(x => x.CreatedOnUtc).ThenByDescending(x => x.Id);
        }, pageIndex, pageSize);
    }

    public virtual async Task<int> CountByOrderAsync(int orderId)
    {
        // Counts every entry of the order, whatever its store, type or level.
        return await _logRepository.Table.CountAsync(x => x.OrderId == orderId);
    }

    public virtual async Task<EConomicLog> GetByIdAsync(int id)
    {
        return await _logRepository.GetByIdAsync(id);
    }

    public virtual async Task DeleteAsync(EConomicLog logItem)
    {
        await _logRepository.DeleteAsync(logItem);
    }

    public virtual async Task DeleteAsync(int[] ids)
    {
        // A null or empty id array returns without touching the repository.
        if (ids == null || ids.Length == 0)
            return;

        await _logRepository.DeleteAsync(x => ids.Contains(x.Id));
    }

    public virtual async Task ClearAsync()
    {
        // Removes every entry of every store.
        await _logRepository.DeleteAsync(x => true);
    }

    /// <summary>
    /// Deletes entries older than the retention days of the store-0 settings; 0 days keeps them all.
    /// </summary>
    public virtual async Task DeleteOldRecordsAsync()
    {
        // Loaded without a store id, so the retention period comes from the shared settings.
        var settings = await _settingService.LoadSettingAsync<EConomicIntegrationSettings>();
        if (settings.LogRetentionDays <= 0)
            return;

        // With 30 retention days, the cutoff is now minus 30 days; the comparison is strict, so an
        // entry created exactly at the cutoff is kept.
        var cutoffUtc = DateTime.UtcNow.AddDays(-settings.LogRetentionDays);
        await _logRepository.DeleteAsync(x => x.CreatedOnUtc < cutoffUtc);
    }

    #endregion
}
