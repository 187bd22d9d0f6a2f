/*
 * Layers the monitoring contracts. ISimpleMonitor offers only Info, and IProxyMonitor adds the
 * other levels plus exception, idle, dependency, request and performance reports. It also adds
 * setters for the ids and versions that tag later output. ISpecificProxyMonitor adds one switch
 * per output kind, and IMonitorManager registers and unregisters such monitors.
 */
using System;
using System.Collections.Generic;
using Garrera.Gateway.CloudContracts.Models;

namespace Garrera.Gateway.CloudIntegration
{
    public interface ISimpleMonitor
    {
        void Info(string text);
    }

    public interface IProxyMonitor : ISimpleMonitor
    {
        void ExceptionThrown(Exception exception, string message);
        void CommandChannelIdle();
        void DataChannelIdle(string statusMelding);
        void Error(string text);
        void Verbose(string text);
        void Critical(string text);
        void Warning(string text);
        /// <summary>
        /// Shaped like a dependency call record: what was called, when it started, how long it
        /// took, its result code and whether it succeeded.
        /// </summary>
        void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success);
        void Request(string replyBody);
        /// <summary>
        /// properties defaults to null, so callers may pass only the metrics.
        /// </summary>
        void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null);
        void RetryException(Exception exception, TimeSpan timeSpan, string text);
        void SetProxyUid(Guid proxyUid);
        void SetGarreraUid(Guid garreraUid);
        void SetLicentie(LicentieNummer licentieNr);
        void SetProxyVersion(string proxyVersion);
        void SetGarreraVersion(string garreraVersion);
    }

    public interface ISpecificProxyMonitor : IProxyMonitor
    {
        bool LogInfo { get; set; }
        bool LogError { get; set; }
        bool LogVerbose { get; set; }
        bool LogCritical { get; set; }
        bool LogWarning { get; set; }
        bool LogDependency { get; set; }
        bool LogRequest { get; set; }
        bool LogPerformanceCounter { get; set; }
    }

    public interface IMonitorManager
    {
        void RegisterMonitor(ISpecificProxyMonitor monitorToRegister);
        void UnRegisterMonitor(ISpecificProxyMonitor monitorToUnregister);
    }
}
