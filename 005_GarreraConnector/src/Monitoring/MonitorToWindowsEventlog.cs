/*
 * Writes monitor output as entries in the Windows event log through one EventLog object shared by
 * every instance. The first instance sets it up, registering its own event source when allowed and
 * otherwise writing under Application. Info and Verbose become Information entries, Error,
 * Critical and ExceptionThrown become Error entries, and Warning and RetryException become Warning
 * entries; the remaining methods write nothing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;

namespace Garrera.Connector.Monitoring
{
    public class MonitorToWindowsEventlog : ISpecificProxyMonitor
    {
        private readonly WindowsEventlogMonitorSettings _monitorSettings;
        /// <summary>
        /// Static, so setup runs only while it is still null and later instances reuse the same
        /// object and source.
        /// </summary>
        private static EventLog _eventLog;

        public MonitorToWindowsEventlog(IConfiguration config)
        {
            _monitorSettings = new WindowsEventlogMonitorSettings();
            config.Bind(_monitorSettings);

            SetupWindowsEventLog();

            // Verbose and request output start off; these flags are not read in this class.
            LogVerbose = false;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = false;
            LogPerformanceCounter = false;
        }

        public void CommandChannelIdle()
        {
        }


        public void DataChannelIdle(string statusMelding)
        {
        }

        public void Info(string text)
        {
            Write(text, EventLogEntryType.Information);
        }

        public void Verbose(string text)
        {
            Write(text, EventLogEntryType.Information);
        }

        public void Error(string text)
        {
            Write(text, EventLogEntryType.Error);
        }

        public void Critical(string text)
        {
            Write(text, EventLogEntryType.Error);
        }

        public void Warning(string text)
        {
            Write(text, EventLogEntryType.Warning);
        }


        public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
        {
        }

        public void Request(string replyBody)
        {
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
        }

        public void ExceptionThrown(Exception exception, string text)
        {
            var txt = "EXCEPTION: " + text + " ";
            // Expand is given the configured DetailedExceptions flag and a separator of a line
            // break plus two spaces; the result becomes one entry.
            txt = MonitorHelper.Expand(txt, exception, _monitorSettings.DetailedExceptions, "\r\n  ");

            Write(txt, EventLogEntryType.Error);
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            var txt = $"RETRY EXCEPTION: {timeSpan:c}: {text} ";
            txt = MonitorHelper.Expand(txt, exception, _monitorSettings.DetailedExceptions, "\r\n  ");

            Write(txt, EventLogEntryType.Warning);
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

        private void Write(string bericht, EventLogEntryType eventLogEntryType)
        {
            // Entries are written under whichever source the setup assigned.
            _eventLog?.WriteEntry(bericht, eventLogEntryType);
        }

        private void SetupWindowsEventLog()
        {
            if (_eventLog == null)
            {
                const string source = "GarreraConnector";
                _eventLog = new EventLog();
                try
                {
                    // Checking or creating a source can raise SecurityException when the process
                    // lacks the rights to read or register event sources, which the catch below
                    // handles.
                    if (!EventLog.SourceExists(source))
                    {
                        // The new source is registered under a separate log named
                        // GarreraConnectorAgent rather than under Application.
                        EventLog.CreateEventSource(new EventSourceCreationData(source, "GarreraConnectorAgent"));
                    }

                    _eventLog.Source = source;
                }
                catch (SecurityException)
                {
                    // Falls back to the Application source name, so writing can still be attempted
                    // without registering a new source.
                    _eventLog.Source = "Application";
                }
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
        /// Adds nothing; it carries the inherited settings, of which DetailedExceptions is read
        /// here.
        /// </summary>
        private class WindowsEventlogMonitorSettings : MonitorSettings
        {


        }
    }
}
