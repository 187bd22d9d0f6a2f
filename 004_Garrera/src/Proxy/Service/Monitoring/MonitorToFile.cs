/*
 * Appends the proxy's log calls to a text file named in configuration, one UTF-8 line per call,
 * with a UTC timestamp and a padded level column. The LogFile property expands environment
 * variables in the configured path once and caches the result. AppendToLogFile serializes writes
 * under a lock and opens the file in append mode for each message. After the first failed write it
 * prints a notice to the console and stops writing to the file for the rest of the instance's
 * life. Exception and retry text goes through MonitorHelper.Expand, while idle,
 * performance-counter and identity calls write nothing.
 */
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Polly;
using Polly.Retry;

namespace Garrera.Proxy.Service.Monitoring
{
    public class MonitorToFile : ISpecificProxyMonitor
    {
        private readonly FileMonitorSettings _monitorSettings;
        /// <summary>
        /// Cache of the expanded path. It stays null while the configured path is blank, so each
        /// read checks the setting again.
        /// </summary>
        private string _logfile;
        /// <summary>
        /// Set on the first write failure and never reset in this class, which turns every later
        /// AppendToLogFile call into a no-op.
        /// </summary>
        private bool _onceFailed = false;

        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }

        /// <summary>
        /// Serializes opening and writing the file across threads that share this instance. Other
        /// instances have their own lock object.
        /// </summary>
        private object syncObj = new object();

        public MonitorToFile(IConfiguration config)
        {
            _monitorSettings = new FileMonitorSettings();
            // Bind fills LogFile and the inherited MonitorSettings members from keys with matching
            // names.
            config.Bind(_monitorSettings);
            // Defaults log verbose and request messages and leave dependencies and performance
            // counters off.
            LogVerbose = true;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = true;
            LogPerformanceCounter = false;
        }
        private class FileMonitorSettings : MonitorSettings
        {
            /// <summary>
            /// The path as configured, before expansion. Environment variables are resolved by the
            /// outer LogFile property.
            /// </summary>
            public string LogFile { get; set; }

            /// <summary>
            /// Tests whether the directory accepts new files by creating a randomly named file
            /// there. Because of DeleteOnClose, the file is removed when the stream closes. The
            /// message is returned in both outcomes but is meaningful only when valid is false.
            /// </summary>
            public (bool valid, string errorMessage) IsValid()
            {
                if (string.IsNullOrWhiteSpace(LogFile))
                {
                    return (false, "The LogFile config parameter is missing.");
                }
                // Works on the raw configured path, so no environment-variable expansion is
                // applied to the probe.
                string path = Path.Combine(Path.GetDirectoryName(LogFile), Path.GetRandomFileName());
                FileStream fs = null;
                bool ok = false;
                try
                {
                    fs = File.Create(path, 1, FileOptions.DeleteOnClose);
                    ok = true;
                }
                catch (Exception)
                {
                    ok = false;
                }
                finally
                {
                    // fs is still null when File.Create threw, and the null-conditional calls skip
                    // cleanup in that case.
                    fs?.Close();
                    fs?.Dispose();
                }
                return (ok, "The directory to store the proxylog file is not writeable.");
            }
        }

        public string LogFile
        {
            get
            {
                if (_logfile == null && !string.IsNullOrWhiteSpace(_monitorSettings.LogFile))
                {
                    // Expands references such as "%TEMP%\proxy.log" into the actual directory
                    // path.
                    _logfile = System.Environment.ExpandEnvironmentVariables(_monitorSettings.LogFile);
                }
                return _logfile;
            }
        }

        public void AppendToLogFile(string level, string text)
        {
            if (_onceFailed)
            {
                return;
            }
            // With no usable path the message is dropped without any notice.
            if (!string.IsNullOrWhiteSpace(LogFile))
            {
                lock (this.syncObj)
                {
                    try
                    {
                        // Sortable ISO 8601 format in UTC
                        var now = DateTime.UtcNow.ToString("s", CultureInfo.InvariantCulture);

                        // A new StreamWriter is opened in append mode for each message and closed
                        // by the using block, so no handle stays open between messages.
                        using (TextWriter tw = TextWriter.Synchronized(new StreamWriter(LogFile, true, System.Text.Encoding.UTF8)))
                        {
                            // The "s" timestamp is 19 characters, padded to 24. The level is
                            // padded to 20, so the text starts after 46 characters. A longer level
                            // would not be cut, but the levels used here are at most 15 characters
                            // ("EXCEPTION ERROR").
                            tw.WriteLine($"{now.PadRight(24)} {level.PadRight(20)} {text}");
                            tw.Flush();
                        }
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine("Write to LogFile fails. " + exception.Message);
                        Console.WriteLine("Logging to file switched off.");
                        // Set inside the lock, so once a thread records the failure, every later
                        // call returns at the first check.
                        _onceFailed = true;
                    }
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

        public void Dependency(
            string dependencyTypeName,
            string target,
            string dependencyName,
            string data,
            DateTimeOffset startTime,
            TimeSpan duration,
            string resultCode,
            bool success)
        {
            // The fields are joined with "\n", so only the first line has the timestamp and level
            // columns.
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
            var text = $"\r\nEXCEPTION: {message} ";
            text = MonitorHelper.Expand(text, exception, _monitorSettings.DetailedExceptions, "\r\n  ");
            // Exceptions are written with their own level name, so they can be told apart from
            // plain Error lines.
            AppendToLogFile("EXCEPTION ERROR", text);
        }

        public void CommandChannelIdle()
        {
        }

        public void DataChannelIdle(string statusMelding)
        {
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            var line = $"\r\nRETRY EXCEPTION: {timeSpan:c}: {text} ";
            line = MonitorHelper.Expand(line, exception, _monitorSettings.DetailedExceptions, "\r\n  ");
            // The retry delay appears in "c" format ahead of the caller's text, followed by
            // whatever Expand adds.
            AppendToLogFile("RETRY ERROR", line);
        }

        public void SetProxyUid(Guid proxyUid)
        {
        }

        public void SetGarreraUid(Guid garreraUid)
        {
        }

        public void SetLicentie(LicentieNummer licentieNr)
        {
        }

        public void SetProxyVersion(string proxyVersion)
        {
        }

        public void SetGarreraVersion(string garreraVersion)
        {
        }

    }
}
