/*
 * Writes monitor output as timestamped lines to a file whose configured path gets the current UTC
 * date appended, so each day has its own file. Every level method goes through AppendToLogFile,
 * which takes a lock, lets the writer property reopen the file when the day has changed, writes
 * one line and flushes. If writing fails, the monitor removes itself from the dispatcher and
 * reports the exception through it, so file logging stays off from then on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;

namespace Garrera.Connector.Monitoring
{
    public class MonitorToFile : ISpecificProxyMonitor
    {
        private readonly MonitorDispatcher _dispatcher;
        private readonly FileMonitorSettings _monitorSettings = new FileMonitorSettings();

        private TextWriter _threadSafeWriter;
        private DateTimeOffset _date;
        private readonly object _writeLock = new object();

        public MonitorToFile(MonitorDispatcher dispatcher, IConfiguration config)
        {
            config.Bind(_monitorSettings);

            // These level flags are not read in this class; they only tell callers which kinds of
            // output this monitor wants, with dependency and performance counter output off by
            // default.
            LogVerbose = true;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = true;
            LogPerformanceCounter = false;

            this._dispatcher = dispatcher;
        }

        public string LogFile
        {
            get
            {
                // Recomputed on every read, so the suffix follows the clock: a setting of
                // logs/proxy.log becomes logs/proxy_yyyyMMdd.log with today's UTC year, month and
                // day, after environment variables are expanded; an empty or whitespace setting
                // yields an empty string, which turns writing off.
                if (!string.IsNullOrWhiteSpace(_monitorSettings.LogFile))
                {
                    var expandedPath = Environment.ExpandEnvironmentVariables(_monitorSettings.LogFile);
                    var filename = $"{Path.GetFileNameWithoutExtension(expandedPath)}_{DateTimeOffset.UtcNow.ToString("yyyyMMdd")}";
                    return Path.Combine(Path.GetDirectoryName(expandedPath), filename + Path.GetExtension(expandedPath));
                }
                return string.Empty;
            }
        }

        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }

        /// <summary>
        /// Opens a new appending UTF-8 writer whenever the UTC date changes, so each day writes to
        /// that day's file. The previous writer is disposed first. Callers hold _writeLock.
        /// </summary>
        private TextWriter ThreadSafeWriter
        {
            get
            {
                if (_threadSafeWriter == null || _date.Date != DateTimeOffset.UtcNow.Date)
                {
                    _date = DateTimeOffset.UtcNow;
                    _threadSafeWriter?.Dispose();
                    // Cleared before opening, so if the open throws, the field stays null and the
                    // next call retries rather than reusing a disposed writer.
                    _threadSafeWriter = null;
                    // Appending means a restart on the same day continues that day's file instead
                    // of overwriting it.
                    _threadSafeWriter = TextWriter.Synchronized(new StreamWriter(LogFile, true, Encoding.UTF8));
                }

                return _threadSafeWriter;
            }
        }

        public void AppendToLogFile(string level, string text)
        {
            if (!string.IsNullOrWhiteSpace(LogFile))
            {
                // One caller at a time opens, writes and flushes, so two threads cannot open the
                // same file at once and a writer is never disposed while another thread uses it.
                lock (_writeLock)
                {
                    try
                    {
                        var timestamp = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);
                        // The sortable timestamp is 19 characters padded to 24 and the level is
                        // padded to 20, so with the two separating spaces the text starts at the
                        // 47th character for any level of up to 20 characters.
                        ThreadSafeWriter.WriteLine($"{timestamp.PadRight(24)} {level.PadRight(20)} {text}");
                    }
                    catch (DirectoryNotFoundException ex)
                    {
                        // Removing itself before reporting means this monitor is no longer
                        // registered when the dispatcher handles the report; both catch blocks do
                        // the same.
                        _dispatcher.UnRegisterMonitor(this);
                        _dispatcher.ExceptionThrown(ex, "Write to LogFile fails. Logging to file switched off.");
                    }
                    catch(Exception ex)
                    {
                        _dispatcher.UnRegisterMonitor(this);
                        _dispatcher.ExceptionThrown(ex, "Write to LogFile fails. Logging to file switched off.");
                    }
#pragma warning disable ERP022
                    finally
                    {
                        // Flushing after every line puts each entry on disk right away; the null
                        // check covers a failed open.
                        _threadSafeWriter?.Flush();
                    }
#pragma warning restore ERP022
                }
            }
        }

        public void Info(string text)
        {
            AppendToLogFile("INFO", text);
        }

        public void Error(string text)
        {
            AppendToLogFile("ERROR", text);
        }

        public void Verbose(string text)
        {
            AppendToLogFile("VERBOSE", text);
        }

        public void Critical(string text)
        {
            AppendToLogFile("CRITICAL", text);
        }

        public void Warning(string text)
        {
            AppendToLogFile("WARNING", text);
        }

        public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
        {
            // The fields are joined with line feeds, so only the first line of a dependency entry
            // carries the timestamp and level prefix.
            AppendToLogFile("DEPENDENCY", $"DependencyTypeName: {dependencyTypeName}\nTarget: {target}\nDependencyName: {dependencyName}\nData: {data}\nStartTime: {startTime}\nDuration: {duration}\nResultCode: {resultCode}\nSuccess: {success}");
        }

        public void Request(string replyBody)
        {
            AppendToLogFile("REQUEST", replyBody);
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
        }


        public void ExceptionThrown(Exception exception, string message)
        {
            // The leading line break starts the exception text below the prefix; Expand is given
            // the configured DetailedExceptions flag and a separator of a line break plus two
            // spaces.
            var logMessage = "\r\nEXCEPTION: " + message + " ";
            logMessage = MonitorHelper.Expand(logMessage, exception, _monitorSettings.DetailedExceptions, "\r\n  ");

            AppendToLogFile("EXCEPTION ERROR", logMessage);
        }

        public void CommandChannelIdle()
        {
        }

        public void DataChannelIdle(string statusMelding)
        {
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // The delay uses the constant format, so a 90 second wait shows as 00:01:30.
            var logMessage = $"\r\nRETRY EXCEPTION: {timeSpan:c}: {text} ";
            logMessage = MonitorHelper.Expand(logMessage, exception, _monitorSettings.DetailedExceptions, "\r\n  ");

            AppendToLogFile("RETRY ERROR", logMessage);
        }

        public void SetProxyUid(Guid proxyUid)
        {
        }

        public void SetGarreraUid(Guid garreraUid)
        {
        }

        public void SetLicentie(Gateway.CloudContracts.Models.LicentieNummer licentieNr)
        {
        }

        public void SetProxyVersion(string proxyVersion)
        {
        }

        public void SetGarreraVersion(string garreraVersion)
        {
        }
        private class FileMonitorSettings : MonitorSettings
        {
            public string LogFile { get; set; }

            /// <summary>
            /// Checks that a path is set and that a randomly named file, deleted on close, can be
            /// created in its directory; the same message accompanies both outcomes, so only the
            /// flag tells them apart.
            /// </summary>
            public (bool isValid, string msg) IsValid()
            {
                if (string.IsNullOrWhiteSpace(LogFile))
                {
                    return (false, "The LogFile config parameter is missing.");
                }
                else
                {
                    var testPath = Path.Combine(Path.GetDirectoryName(LogFile), Path.GetRandomFileName());
                    FileStream fs = null;
                    bool writeable;
                    try
                    {
                        fs = File.Create(testPath, 1, FileOptions.DeleteOnClose);
                        writeable = true;
                    }
                    catch (Exception)
                    {
                        writeable = false;
                    }
                    finally
                    {
                        if (fs != null)
                        {
                            fs.Close();
                            fs.Dispose();
                        }
                    }

                    return (writeable, "The directory to store the proxylog file is not writeable.");
                }

            }
        }
    }
}
