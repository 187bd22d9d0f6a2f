/*
 * Each output method opens a logging scope carrying the calling method's name and the stored
 * identity strings, writes one entry at the level matching the method, and disposes the scope
 * afterwards. The Set methods only change those stored strings, which affect entries logged from
 * then on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Garrera.Connector.Monitoring
{
    /// <summary>
    /// Forwards monitor output to Microsoft.Extensions.Logging, attaching the proxy and Garrera
    /// identity fields as a scope on every entry.
    /// </summary>
    internal class MonitorToILogger : ISpecificProxyMonitor
    {
        private readonly ILogger<MonitorToILogger> _logger;
        /// <summary>
        /// All five identity fields start as empty strings, so entries logged before the setters
        /// run show empty values rather than nulls.
        /// </summary>
        private string _garreraUid = "";
        private string _garreraVersion = "";
        private string _licentieNr = "";
        private string _proxyUid = "";
        private string _proxyVersion = "";

        public MonitorToILogger(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger<MonitorToILogger>();
            // The level flags are not read in this class, so Verbose output is still written at
            // Trace level whenever the logger allows it.
            LogVerbose = true;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = false;
            LogRequest = true;
            LogPerformanceCounter = false;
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
        /// CallerMemberName makes the compiler pass the caller's name, so a call from Critical
        /// yields Critical; the six values fill the template placeholders in order and become the
        /// scope's named properties.
        /// </summary>
        private IDisposable BeginScope([CallerMemberName] string callerName = "")
        {
            return _logger.BeginScope(
                "{CallerName} {ProxyUid} {ProxyVersion} {GarreraUid} {GarreraVersion} {LicentieNr}",
                callerName,
                _proxyUid,
                _proxyVersion,
                _garreraUid,
                _garreraVersion,
                _licentieNr);
        }

        /// <summary>
        /// Idle notifications, dependency records and performance counters produce no log entries
        /// here.
        /// </summary>
        public void CommandChannelIdle()
        {
        }

        public void Critical(string text)
        {
            using (BeginScope())
                _logger.LogCritical(text);
        }

        public void DataChannelIdle(string statusMelding)
        {
        }

        public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
        {
        }

        public void Error(string text)
        {
            using (BeginScope())
                _logger.LogError(text);
        }

        public void ExceptionThrown(Exception exception, string message)
        {
            // The exception object goes to the logger along with the message, so providers can
            // record its details.
            using (BeginScope())
                _logger.LogError(exception, message);
        }

        public void Info(string text)
        {
            using (BeginScope())
                _logger.LogInformation(text);
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
        }

        public void Request(string replyBody)
        {
            // Request bodies are logged at Information, the same level as Info.
            using (BeginScope())
                _logger.LogInformation(replyBody);
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // The retry delay is not included in the entry; only the exception and text are
            // logged.
            using (BeginScope())
                _logger.LogError(exception, text);
        }

        public void Verbose(string text)
        {
            // Verbose maps to Trace, the lowest ILogger level.
            using (BeginScope())
                _logger.LogTrace(text);
        }

        public void Warning(string text)
        {
            using (BeginScope())
                _logger.LogWarning(text);
        }

        public void SetGarreraUid(Guid garreraUid)
        {
            _garreraUid = garreraUid.ToString();
        }

        public void SetGarreraVersion(string garreraVersion)
        {
            _garreraVersion = garreraVersion;
        }

        public void SetLicentie(Gateway.CloudContracts.Models.LicentieNummer licentieNr)
        {
            _licentieNr = licentieNr.ToString();
        }

        public void SetProxyUid(Guid proxyUid)
        {
            _proxyUid = proxyUid.ToString();
        }

        public void SetProxyVersion(string proxyVersion)
        {
            _proxyVersion = proxyVersion;
        }
    }
}
