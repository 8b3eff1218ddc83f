using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.EConomicIntegration.Logger
{
    public class ZENDATRALogger
    {
        #region Fields

        /// <summary>
        /// Maximum log file size before it is cleared (10 MB).
        /// </summary>
        private const long _maxFileSize = 10 * 1024 * 1024;

        /// <summary>
        /// The customer attribute that tells whether the saved data of the log is shown to that admin.
        /// </summary>
        public const string ShowDataCustomerAttribute = "MelveVo.EConomicIntegration.ShowLogSaveData";

        /// <summary>
        /// Shared semaphore for file I/O across all ZENDATRALogger instances.
        /// </summary>
        private static readonly SemaphoreSlim _semaphore = new(1, 1);

        private readonly bool _showDebugInfo;

        private static string? _logPath;

        #endregion

        #region Ctor

        public ZENDATRALogger(bool showDebugInfo = false)
        {
            _showDebugInfo = showDebugInfo;
        }

        #endregion

        #region Utilities

        private static string GetLogPath()
        {
            if (_logPath == null)
            {
                var folder = PluginLog.SystemName.Replace(".", "");

                if (folder.Length == 0)
                    folder = "Logs";

                var fileProvider = EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();
                _logPath = fileProvider.MapPath("/Plugins/" + folder + "/debug.txt");
            }

            return _logPath;
        }

        #endregion
        #region Methods

        /// <summary>
        /// Appends a timestamped message to the log file (when debug info is enabled).
        /// Thread-safe via semaphore — waits for file access instead of silently dropping messages.
        /// </summary>
        public async Task LogMessageAsync(string message)
        {
            try
            {
                if (!_showDebugInfo)
                    return;

                message = string.Format("{0}{1}{2}",
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                    Environment.NewLine,
                    message);

                await _semaphore.WaitAsync();

                try
                {
                    var fi = new FileInfo(GetLogPath());
                    if (fi.Exists && fi.Length > _maxFileSize)
                        fi.Delete();
                    Directory.CreateDirectory(fi.DirectoryName!);

                    await using var fs = new FileStream(
                        fi.FullName,
                        FileMode.Append,
                        FileAccess.Write,
                        FileShare.Read);

                    await using var sw = new StreamWriter(fs);
                    await sw.WriteLineAsync(message);
                }
                finally
                {
                    _semaphore.Release();
                }
            }
            catch
            {
                // swallow logging failures — logging is non-core and must never crash the caller
            }
        }
        /// <summary>
        /// Deletes the log file, if it exists.
        /// </summary>
        public void ClearLogFile()
        {  
            _semaphore.Wait();
            try
            {
                var fi = new FileInfo(GetLogPath());
                if (fi.Exists)
                    fi.Delete();
            }
            catch
            {
                // swallow cleanup failures
            }
            finally
            {
                _semaphore.Release();
            }
        }

        /// <summary>
        /// Returns the physical path of the log file.
        /// </summary>
        public string GetLogFilePath() => GetLogPath();

        /// <summary>
        /// Reads the current log file contents asynchronously.
        /// Returns null if the file does not exist.
        /// Safe to call concurrently with LogMessageAsync via the shared semaphore.
        /// </summary>
        public async Task<byte[]?> ReadAllBytesAsync()
        {
            await _semaphore.WaitAsync();
            try
            {
                var path = GetLogPath();
                if (!File.Exists(path))
                    return null;

                return await File.ReadAllBytesAsync(path);
            }
            catch
            {
                return null;
            }
            finally
            {
                _semaphore.Release();
            }
        }

        #endregion
    }
}
