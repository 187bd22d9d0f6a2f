/*
 * Sends part of the monitoring calls to Application Insights through a TelemetryClient. The
 * constructor binds configuration into a private settings object and sets the Log flags that
 * MonitorDispatcher consults. The client is built on first use only when a connection string is
 * configured, and each tracking method does nothing while it is null. Only dependencies,
 * performance counters, exceptions and the identity setters produce telemetry; the text-logging
 * and idle methods are empty.
 */
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;

namespace Garrera.Connector.Monitoring;

public class MonitorToApplicationInsights : ISpecificProxyMonitor
{
    /// <summary>
    /// Stays null for the monitor's lifetime when no connection string was bound, because the
    /// settings are bound only once, in the constructor.
    /// </summary>
    private TelemetryClient _telemetryClient;
    private readonly ApplicationInsightsProxySettings _monitorConfig;
    public MonitorToApplicationInsights(IConfiguration config)
    {
        _monitorConfig = new ApplicationInsightsProxySettings();
        // Binding is by property name, so only a key named ApplicationInsightConnectionStringProxy
        // fills anything; the other settings members are computed.
        ConfigurationBinder.Bind(config, _monitorConfig);

        // Verbose and Request start off; the flags are public and MonitorDispatcher reads them on
        // every call, so later changes take effect at once.
        LogVerbose = false;
        LogInfo = true;
        LogWarning = true;
        LogError = true;
        LogCritical = true;
        LogDependency = true;
        LogRequest = false;
        LogPerformanceCounter = true;
    }

    public bool LogInfo { get; set; }
    public bool LogError { get; set; }
    public bool LogVerbose { get; set; }
    public bool LogCritical { get; set; }
    public bool LogWarning { get; set; }
    public bool LogDependency { get; set; }
    public bool LogRequest { get; set; }
    public bool LogPerformanceCounter { get; set; }

    private TelemetryClient TelemetryClient
    {
        get
        {
            if (_telemetryClient == null)
            {
                if ( ! string.IsNullOrEmpty(_monitorConfig?.ApplicationInsightConnectionStringProxy))
                {
                    var configuration = TelemetryConfiguration.CreateDefault();
                    configuration.ConnectionString = _monitorConfig.ApplicationInsightConnectionStringProxy;
                    _telemetryClient = new TelemetryClient(configuration);
                    _telemetryClient.Context.Device.Id = _monitorConfig.MachineName;
                    _telemetryClient.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
                    // A fresh GUID in 32-digit form without hyphens, so each monitor instance
                    // reports as its own session.
                    _telemetryClient.Context.Session.Id = Guid.NewGuid().ToString("N");
                    _telemetryClient.Context.User.Id = Environment.UserName;
                }
            }

            return _telemetryClient;
        }
    }

    public void CommandChannelIdle() { }
    public void DataChannelIdle(string statusMelding) { }
    public void Info(string text) { }
    public void Error(string text) { }
    public void Verbose(string text) { }
    public void Critical(string text) { }
    public void Warning(string text) { }
    public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
    {
        if (TelemetryClient != null)
        {
            TelemetryClient.TrackDependency(dependencyTypeName, target, dependencyName, data, startTime, duration, resultCode, success);
        }
    }

    public void Request(string replyBody) { }
    public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
    {
        if (TelemetryClient != null)
        {
            // Sent as a custom event named by counter, e.g. OpenConnection from the connection
            // factory with its duration metric in milliseconds.
            TelemetryClient.TrackEvent(counter, properties: properties, metrics: metrics);
        }
    }

    public void ExceptionThrown(Exception exception, string text)
    {
        if (TelemetryClient != null)
        {
            var properties = new Dictionary<string, string>();
            // Text is added only when non-empty, so a null text gives an exception record with no
            // properties.
            if (!string.IsNullOrEmpty(text))
            {
                properties.Add("Text", text);
            }

            TelemetryClient.TrackException(exception, properties);
            // Flushed immediately instead of waiting for the client's buffer to send.
            TelemetryClient.Flush();
        }
    }

    public void RetryException(Exception exception, TimeSpan timeSpan, string text)
    {
        if (TelemetryClient != null)
        {
            var properties = new Dictionary<string, string>
            {
                {"Text", text},
                {"Retry time", timeSpan.ToString("c")}
            };
            TelemetryClient.TrackException(exception, properties);
            TelemetryClient.Flush();
        }
    }
    public void SetProxyUid(Guid proxyUid)
    {
        this.AddPropertyToTelemetryContext("ProxyUid", proxyUid.ToString());
    }
    public void SetGarreraUid(Guid garreraUid)
    {
        this.AddPropertyToTelemetryContext("GarreraUid", garreraUid.ToString());
    }
    public void SetLicentie(LicentieNummer licentieNr)
    {
        this.AddPropertyToTelemetryContext("LicentieNr", licentieNr.ToString());
    }
    public void SetProxyVersion(string proxyVersion)
    {
        this.AddPropertyToTelemetryContext("ProxyVersion", proxyVersion);
    }
    public void SetGarreraVersion(string garreraVersion)
    {
        this.AddPropertyToTelemetryContext("GarreraVersion", garreraVersion);
    }

    /// <summary>
    /// Global properties go on all telemetry the client sends afterwards. Without a client the
    /// value is dropped, not kept for later.
    /// </summary>
    private void AddPropertyToTelemetryContext(string keyName, string value)
    {
        if(TelemetryClient != null)
        {
            // Remove the item from the context in case it already previously exists (and in that case optionally update to newer value)
            if(TelemetryClient.Context.GlobalProperties.ContainsKey(keyName))
            {
                TelemetryClient.Context.GlobalProperties.Remove(keyName);
            }
            TelemetryClient.Context.GlobalProperties.Add(keyName, value);
        }
    }

    /// <summary>
    /// ProxyServiceName and MachineName are computed, so IsValid depends only on the connection
    /// string and its message is always empty.
    /// </summary>
    private class ApplicationInsightsProxySettings
    {
        public string? ApplicationInsightConnectionStringProxy { get; set; }
        public string ProxyServiceName => "Garrera5.Proxy";
        public string MachineName => Environment.MachineName;

        public (bool valid, string msg) IsValid()
        {
            return ((! string.IsNullOrWhiteSpace(ApplicationInsightConnectionStringProxy))
                     && (! string.IsNullOrWhiteSpace(ProxyServiceName)), string.Empty);
        }

    }
}
