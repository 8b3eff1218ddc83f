/*
 * Contract for the integration log. LogAsync writes one entry and receives the settings with each
 * call, so the configured detail level is applied per call. The other members read, count and
 * delete stored EConomicLog rows, and SearchAsync by default returns everything in one page of
 * size int.MaxValue.
 */
using System;
using System.Threading.Tasks;
using Nop.Core;
using MelveVo.Plugin.Misc.EConomicIntegration.Domain;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Services
{
    public interface IEConomicLogService
    {
        /// <summary>
        /// Writes an entry, honouring the configured detail level.
        /// </summary>
        Task LogAsync(EConomicIntegrationSettings settings, int storeId, EConomicLogType logType, EConomicLogLevel logLevel, string message, string details = null, int orderId = 0, string sku = null);

        /// <summary>
        /// Reads the log for the view.
        /// </summary>
        Task<IPagedList<EConomicLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null, int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null, string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task<int> CountByOrderAsync(int orderId);
        Task<EConomicLog> GetByIdAsync(int id);
        Task DeleteAsync(EConomicLog logItem);
        /// <summary>
        /// Bulk form of DeleteAsync that takes entry ids instead of a loaded entry.
        /// </summary>
        Task DeleteAsync(int[] ids);
        Task ClearAsync();
        /// <summary>
        /// Takes no cutoff, so the age limit comes from outside this call.
        /// </summary>
        Task DeleteOldRecordsAsync();
    }
}
