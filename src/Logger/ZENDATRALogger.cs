/*
 * Appends timestamped messages to one plugin log file, but only when the instance was created with
 * debug output on. Once that file grows past 10 MB it is moved to an archive file. Callers can
 * also clear both files, get the log file's name or path, or read it back as bytes. Every instance
 * shares one static semaphore and one cached path, so writes, clears and reads from any instance
 * in the process run one at a time against the same files. The path is worked out on first use
 * from the plugin system name and the host file provider, then reused.
 */
using Microsoft.AspNetCore.Hosting;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Marketplace.Allegro.Logger;

/// <summary>
/// File logger of the plugin
/// </summary>
public class ZENDATRALogger
{
    #region Const

    /// <summary>
    /// 10 * 1024 * 1024 = 10,485,760 bytes. A log file larger than this is moved to the archive
    /// before the next write.
    /// </summary>
    private const long _maxFileSize = 10 * 1024 * 1024;

    #endregion

    #region Fields

    /// <summary>
    /// Static, so all logger instances share it. An initial and maximum count of 1 lets only one
    /// write, clear or read touch the files at a time.
    /// </summary>
    private static readonly SemaphoreSlim FileLock = new(1, 1);
    private readonly bool _showDebugInfo;
    /// <summary>
    /// Null until the first call to ResolveLogFilePath, then reused by every instance for the life
    /// of the process.
    /// </summary>
    private static string _logFilePath;

    #endregion

    #region Ctor

    public ZENDATRALogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
    }

    #endregion

    #region Utilities

    private static string ResolveLogFilePath()
    {
        if (_logFilePath != null)
            return _logFilePath;

        // Removes the prefix from the system name to form the file name. An empty remainder falls
        // back to "Plugin", giving ~/Plugins/Plugin.Log.
        var systemName = PluginLog.SystemName.Replace(PluginLog.SystemNamePrefix, string.Empty);

        if (systemName.Length == 0)
            systemName = "Plugin";

        // The assignment caches the mapped path and returns it in one expression.
        return _logFilePath = EngineContext.Current.Resolve<INopFileProvider>().MapPath($"~/Plugins/{systemName}.Log");
    }

    private static string GetArchiveFilePath()
    {
        // ChangeExtension replaces only the final ".Log", so Name.Log becomes Name.archive.log in
        // the same folder.
        return Path.ChangeExtension(ResolveLogFilePath(), ".archive.log");
    }

    #endregion

    #region Methods

    /// <summary>
    /// Logs a message
    /// </summary>
    /// <param name="message">Message to log</param>
    public async Task LogMessageAsync(string message)
    {
        // Every failure, including a failure to wait on the lock or to open the file, is
        // swallowed, so logging never throws to the caller.
        try
        {
            if (!_showDebugInfo)
                return;

            // Local time is used, and the timestamp goes on its own line above the message text.
            message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}]{Environment.NewLine}{message}";

            await FileLock.WaitAsync();
            try
            {
                var logFile = new FileInfo(ResolveLogFilePath());

                // The size is checked before writing, so the live file can exceed the limit by one
                // message. The move overwrites any earlier archive, so only one archive is kept.
                if (logFile.Exists && logFile.Length > _maxFileSize)
                    File.Move(logFile.FullName, GetArchiveFilePath(), true);

                // Append mode creates the file when it is missing. The share flags let
                // ReadAllBytesAsync, and deletes, work on the file while it is open.
                await using var fs = new FileStream(logFile.FullName, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                await using var sw = new StreamWriter(fs);
                await sw.WriteLineAsync(message);
            }
            finally
            {
                FileLock.Release();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the log file
    /// </summary>
    public async Task<string> ClearLogFileAsync()
    {
        // Returns an empty string on success, or the exception message if a deletion fails.
        await FileLock.WaitAsync();
        try
        {
            // Deletes the live file and the archive. A file that does not exist is skipped.
            foreach (var file in new[] { ResolveLogFilePath(), GetArchiveFilePath() })
                if (File.Exists(file))
                    File.Delete(file);

            return string.Empty;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
        finally
        {
            FileLock.Release();
        }
    }

    /// <summary>
    /// Gets the name of the log file
    /// </summary>
    public string GetFileName()
    {
        return Path.GetFileName(ResolveLogFilePath());
    }

    /// <summary>
    /// Gets the path of the log file
    /// </summary>
    public string GetLogFilePath()
    {
        return ResolveLogFilePath();
    }

    /// <summary>
    /// Reads all bytes of the log file
    /// </summary>
    public async Task<(byte[] Bytes, string ErrorMessage)> ReadAllBytesAsync()
    {
        await FileLock.WaitAsync();
        try
        {
            var filePath = ResolveLogFilePath();
            // A missing file gives null bytes with an empty error, while a failure gives null
            // bytes with the exception message.
            if (!File.Exists(filePath))
                return (null, string.Empty);

            await using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var ms = new MemoryStream();
            // The whole file is copied into memory, so the result can be about as large as the
            // file (up to a little over 10 MB after rotation).
            await fs.CopyToAsync(ms);
            return (ms.ToArray(), string.Empty);
        }
        catch (Exception ex)
        {
            return (null, ex.Message);
        }
        finally
        {
            FileLock.Release();
        }
    }

    #endregion
}
