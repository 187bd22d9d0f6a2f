/*
 * Writes the proxy's log calls as entries in the Windows event log. The EventLog is static and is
 * set up by the first instance's constructor. That setup registers the "GarreraConnector" source
 * with its own log when the source is missing, and falls back to the "Application" source when
 * that step raises a SecurityException. Levels collapse onto three entry types: Info and Verbose
 * become Information; Error, Critical and ExceptionThrown become Error; Warning and RetryException
 * become Warning. Dependency, request, performance-counter, idle and Set calls write nothing.
 */
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using System.Diagnostics;
using System.Security;
using Polly;

namespace Garrera.Proxy.Service.Monitoring
{
    public class MonitorToWindowsEventlog : ISpecificProxyMonitor
    {
        private readonly WindowsEventlogMonitorSettings _monitorSettings;
        /// <summary>
        /// Static, so every instance in the process shares one EventLog. The null check in
        /// SetupWindowsEventLog makes later instances reuse it.
        /// </summary>
        private static EventLog _eventLog = null;

        public MonitorToWindowsEventlog(IConfiguration config)
        {
            _monitorSettings = new WindowsEventlogMonitorSettings();
            config.Bind(_monitorSettings);
            // Called before the switches are set. Any exception it lets through stops
            // construction.
            SetupWindowsEventLog();
            // Defaults keep only info, warning, error and critical entries. Verbose, dependencies,
            // requests and performance counters are off.
            LogVerbose = false;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = false;
            LogPerformanceCounter = false;
        }
        private class WindowsEventlogMonitorSettings : MonitorSettings
        {
        }

        public void CommandChannelIdle()
        {
        }

        public void DataChannelIdle(string statusMelding)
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

        public void Info(string text)
        {
            Write(text, EventLogEntryType.Information);
        }
        /// <summary>
        /// Verbose uses the same entry type as Info, so the entry type alone cannot tell the two
        /// apart.
        /// </summary>
        public void Verbose(string text)
        {
            Write(text, EventLogEntryType.Information);
        }

        public void Error(string text)
        {
            Write(text, EventLogEntryType.Error);
        }

        /// <summary>
        /// The event log has no critical entry type, so Critical is written as Error.
        /// </summary>
        public void Critical(string text)
        {
            Write(text, EventLogEntryType.Error);
        }

        public void Warning(string text)
        {
            Write(text, EventLogEntryType.Warning);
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
            // Nothing
        }

        public void Request(string replyBody)
        {
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
            
        }

        public void ExceptionThrown(Exception exception, string text)
        {
            // There is no leading "\r\n" here because each event entry stands on its own. Expand
            // adds the details, and the whole text becomes a single Error entry.
            string line = $"EXCEPTION: {text} ";
            line = MonitorHelper.Expand(line, exception, _monitorSettings.DetailedExceptions, "\r\n  ");
            Write(line, EventLogEntryType.Error);
        }
        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            string line = $"RETRY EXCEPTION: {timeSpan:c}: {text} ";
            line = MonitorHelper.Expand(line, exception, _monitorSettings.DetailedExceptions, "\r\n  ");
            // Retries are written as Warning, not Error, unlike ExceptionThrown.
            Write(line, EventLogEntryType.Warning);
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

        private void Write(string bericht, EventLogEntryType eventLogEntryType)
        {
            // WriteEntry uses whichever Source SetupWindowsEventLog assigned.
            _eventLog?.WriteEntry(bericht, eventLogEntryType);
        }

        private void SetupWindowsEventLog()
        {
            if (_eventLog == null)
            {
                const string sSource = "GarreraConnector";
                // Created before the try block, so the field is non-null even when setting up the
                // source fails.
                _eventLog = new EventLog();

                try
                {
                    // Checking for and creating an event source needs administrator rights. The
                    // new source gets its own GarreraConnectorAgent log.
                    if (!EventLog.SourceExists(sSource))
                    {
                        EventLog.CreateEventSource(new EventSourceCreationData(sSource, "GarreraConnectorAgent"));
                    }
                    // Reached only when the source already existed or was just created.
                    _eventLog.Source = sSource;
                }
                catch (SecurityException)
                {
                    // Assuming that this exception arises when not started as administrator.
                    _eventLog.Source = "Application";
                }
            }
        }

    }
}
