/*
 * Sends the proxy's log calls to Application Insights through a single TelemetryClient that is
 * built on first use. The constructor binds configuration onto a private settings object, and the
 * TelemetryClient property later copies that object's instrumentation key into the new client.
 * Text methods become TrackTrace calls with a matching severity. Dependency becomes
 * TrackDependency and PerformanceCounter becomes TrackEvent. The two exception methods track and
 * then flush. The Set methods store key/value pairs in the client's context properties, which the
 * SDK attaches to telemetry sent after that point.
 */
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudContracts.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Polly;

namespace Garrera.Proxy.Service.Monitoring
{
    public class MonitorToApplicationInsights : ISpecificProxyMonitor
    {
        /// <summary>
        /// Target of config.Bind. Only ApplicationInsightInstrumentationKeyProxy has a setter, so
        /// it is the one value configuration can fill. The service name is a constant and the
        /// machine name is read from the environment on each access.
        /// </summary>
        private class ApplicationInsightsProxySettings
        {
            public string ApplicationInsightInstrumentationKeyProxy { get; set; }

            public string ProxyServiceName { get { return "Garrera5.Proxy"; } }

            public string MachineName { get { return Environment.MachineName; } }

            /// <summary>
            /// Valid only when the instrumentation key is non-blank, because the constant service
            /// name always passes its check. The message part is an empty string in both outcomes.
            /// </summary>
            public (bool valid, string errorMessage) IsValid()
                => (!string.IsNullOrWhiteSpace(ApplicationInsightInstrumentationKeyProxy) && !string.IsNullOrWhiteSpace(ProxyServiceName), string.Empty); 
        }

        /// <summary>
        /// Null until the TelemetryClient property first runs. It is not readonly because that
        /// property assigns it lazily.
        /// </summary>
        private TelemetryClient _telemetryClient;
        private readonly ApplicationInsightsProxySettings _monitorConfig;

        /// <summary>
        /// Per-kind switches that get their defaults in the constructor. None of the tracking
        /// methods in this class reads them before sending.
        /// </summary>
        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }

        public MonitorToApplicationInsights(IConfiguration config)
        {
            _monitorConfig = new ApplicationInsightsProxySettings();

            // Bind copies matching keys from the configuration root. If the key is absent, the
            // instrumentation key stays null.
            config.Bind(_monitorConfig);
            // Defaults turn off verbose traces and requests and turn on every other kind.
            LogVerbose = false;
            LogInfo = true;
            LogWarning = true;
            LogError = true;
            LogCritical = true;
            LogDependency = true;
            LogRequest = false;
            LogPerformanceCounter = true;
        }

        /// <summary>
        /// The first read creates and configures the client, and every later read returns that same
        /// instance. Because of this, context properties added through
        /// AddPropertyToTelemetryContext stay attached for the rest of the object's life.
        /// </summary>
        private TelemetryClient TelemetryClient
        {
            get
            {
                if (_telemetryClient==null)
                {
                    _telemetryClient = new TelemetryClient();
 
                    // The key is copied only when the client is created, so changing the settings
                    // afterwards has no effect on the client.
                    _telemetryClient.InstrumentationKey = _monitorConfig.ApplicationInsightInstrumentationKeyProxy;

                    // Set session data:
                    _telemetryClient.Context.Device.Id = _monitorConfig.MachineName;
                    _telemetryClient.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
                    // Each client gets a fresh GUID in "N" format (32 hex digits, no hyphens), so
                    // every monitor instance reports under its own session id.
                    _telemetryClient.Context.Session.Id = Guid.NewGuid().ToString("N");
                    _telemetryClient.Context.User.Id = Environment.UserName;
                }
                return _telemetryClient;
            }
        }

        public void CommandChannelIdle()
        {
        }

        public void DataChannelIdle(string statusMelding)
        {
        }

        public void Info(string text)
        {
            // Information, Error, Verbose, Critical and Warning map one-to-one onto the SDK's
            // SeverityLevel values.
            TelemetryClient.TrackTrace(text, SeverityLevel.Information);
        }

        public void Error(string text)
        {
            TelemetryClient.TrackTrace(text, SeverityLevel.Error);
        }

        public void Verbose(string text)
        {
            TelemetryClient.TrackTrace(text, SeverityLevel.Verbose);
        }

        public void Critical(string text)
        {
            TelemetryClient.TrackTrace(text, SeverityLevel.Critical);
        }

        public void Warning(string text)
        {
            TelemetryClient.TrackTrace(text, SeverityLevel.Warning);
        }

        public void Dependency(string dependencyTypeName, 
            string target, 
            string dependencyName, 
            string data, 
            DateTimeOffset startTime, 
            TimeSpan duration, 
            string resultCode, 
            bool success)
        {
            // The arguments are passed through unchanged, so the caller supplies the start time
            // and duration.
            TelemetryClient.TrackDependency(dependencyTypeName, target, dependencyName, data, startTime, duration, resultCode, success);
        }
        /// <summary>
        /// Request bodies are not sent to Application Insights.
        /// </summary>
        public void Request(string replyBody)
        {
            
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
            // Sent as a custom event named after the counter, with the metrics as its
            // measurements. Properties may be left null.
            TelemetryClient.TrackEvent(counter, properties, metrics);
        }

        public void ExceptionThrown(Exception exception, string text)
        {
            // "Text" is added only when non-empty, so an exception with no text is tracked with an
            // empty property set.
            var properties = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(text))
            {
                properties.Add("Text", text);
            }
            TelemetryClient.TrackException(exception, properties, null);
            // Flushing right away pushes the exception out now instead of leaving it buffered
            // until the client's next send.
            TelemetryClient.Flush();
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // "Retry time" uses the constant "c" format, so a five-second wait appears as
            // "00:00:05".
            var properties = new Dictionary<string, string>
            {
                {"Text", text},
                {"Retry time", timeSpan.ToString("c") }
            };

            TelemetryClient.TrackException(exception, properties, null);
            TelemetryClient.Flush();
        }

        public void SetProxyUid(Guid proxyUid)
        {
            // Stored as a context property, so it is attached to every item tracked afterwards.
            AddPropertyToTelemetryContext("ProxyUid", proxyUid.ToString());
        }

        public void SetGarreraUid(Guid garreraUid)
        {
            AddPropertyToTelemetryContext("GarreraUid", garreraUid.ToString());
        }

        public void SetLicentie(LicentieNummer licentieNr)
        {
            AddPropertyToTelemetryContext("LicentieNr", licentieNr.ToString());
        }

        public void SetProxyVersion(string proxyVersion)
        {
            AddPropertyToTelemetryContext("ProxyVersion", proxyVersion);
        }

        public void SetGarreraVersion(string garreraVersion)
        {
            AddPropertyToTelemetryContext("GarreraVersion", garreraVersion);
        }

        /// <summary>
        /// The existing key is removed before adding, so a repeated call replaces the value rather
        /// than failing on a duplicate key. For example, SetProxyVersion("1.0") followed by
        /// SetProxyVersion("1.1") leaves only "1.1".
        /// </summary>
        private void AddPropertyToTelemetryContext(string keyName, string value)
        {
            if (TelemetryClient.Context.Properties.ContainsKey(keyName))
            {
                TelemetryClient.Context.Properties.Remove(keyName);
            }
            TelemetryClient.Context.Properties.Add(keyName, value);
        }

    }
}
