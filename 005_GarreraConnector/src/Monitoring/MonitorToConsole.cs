/*
 * Writes monitoring calls to the console as timestamped lines tagged with their level. The
 * constructor binds configuration into a private settings object and sets the Log flags that
 * MonitorDispatcher filters on. The settings' DetailedExceptions value decides whether exception
 * output includes stack traces. Idle notifications, performance counters and the identity setters
 * are accepted and ignored.
 */
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudContracts.Models;

namespace Garrera.Connector.Monitoring
{
    public class MonitorToConsole : ISpecificProxyMonitor
    {
        /// <summary>
        /// Adds nothing to MonitorSettings; it gives the console monitor its own bound settings
        /// instance.
        /// </summary>
        private class ConsoleMonitorSettings : MonitorSettings
        {
        }

        private readonly ConsoleMonitorSettings _monitorSettings;

        public MonitorToConsole(IConfiguration config)
        {
            _monitorSettings = new ConsoleMonitorSettings();
            ConfigurationBinder.Bind(config, _monitorSettings);

            LogVerbose = true;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            // Dependency and PerformanceCounter are off, so MonitorDispatcher skips them for this
            // monitor; Verbose and Request, off in the Application Insights monitor, are on here.
            LogDependency = false;
            LogRequest = true;
            LogPerformanceCounter = false;
        }

        public void CommandChannelIdle()
        {
        }
        public void DataChannelIdle(string statusMelding)
        {
        }
        private void Write(string line)
        {
            // Local time of day in 24-hour form with no date, e.g. 14:05:09 INFO: started.
            Console.WriteLine(DateTime.Now.ToString("HH:mm:ss") + " " + line);
        }

        public void Info(string text)
        {
            Write("INFO: " + text);
        }

        public void Error(string text)
        {
            Write("ERROR: " + text);
        }

        public void Verbose(string text)
        {
            Write("VERBOSE: " + text);
        }

        public void Critical(string text)
        {
            Write("CRITICAL: " + text);
        }

        public void Warning(string text)
        {
            Write("WARNING: " + text);
        }

        public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
        {
            // Fields are separated by \n, so one dependency spans eight console lines.
            Write($"DEPENDENCY: DependencyTypeName: {dependencyTypeName}\nTarget: {target}\nDependencyName: {dependencyName}\nData: {data}\nStartTime: {startTime}\nDuration: {duration}\nResultCode: {resultCode}\nSuccess: {success}");
        }

        public void Request(string replyBody)
        {
            Write("REQUEST: " + replyBody);
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
        }

        public void ExceptionThrown(Exception exception, string text)
        {
            // The leading line break leaves the timestamp alone on its line; Expand then appends
            // one line per exception in the inner chain, plus a stack trace line for each when
            // DetailedExceptions is set.
            var line = "\r\nEXCEPTION: " + text + " ";

            line = line.Expand(exception, this._monitorSettings.DetailedExceptions);

            Write(line);
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // Same layout as ExceptionThrown, with the retry delay first, e.g. RETRY EXCEPTION:
            // 00:00:30: text.
            var line = $"\r\nRETRY EXCEPTION: {timeSpan:c}: {text} ";

            line = line.Expand(exception, this._monitorSettings.DetailedExceptions);

            Write(line);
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
        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }
    }
}
