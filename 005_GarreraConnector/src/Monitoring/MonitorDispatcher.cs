/*
 * Fans each monitoring call out to a list of ISpecificProxyMonitor instances, so callers use one
 * IProxyMonitor while the console and Application Insights monitors receive the events. Monitors
 * join and leave through RegisterMonitor and UnRegisterMonitor. Every method loops over a snapshot
 * taken by ToArray, so a monitor may register or unregister during a callback without breaking the
 * loop. Error, Verbose, Critical, Warning, Dependency, Request and PerformanceCounter are filtered
 * by each monitor's matching Log flag, and the other calls reach every monitor. An exception
 * thrown by one monitor stops delivery to the monitors after it and propagates to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Connector.Monitoring
{
    public class MonitorDispatcher : IProxyMonitor, ISimpleMonitor, IMonitorManager
    {
        /// <summary>
        /// Registration order is delivery order. Duplicates are allowed, so a monitor registered
        /// twice receives every call twice.
        /// </summary>
        private List<ISpecificProxyMonitor> _registeredMonitors;

        public MonitorDispatcher()
        {
            this._registeredMonitors = new List<ISpecificProxyMonitor>();
        }
        public void RegisterMonitor(ISpecificProxyMonitor monitorToRegister)
        {
            this._registeredMonitors.Add(monitorToRegister);
        }

        public void UnRegisterMonitor(ISpecificProxyMonitor monitorToUnregister)
        {
            // List.Remove drops only the first matching entry and returns false without error when
            // the monitor is not registered, so a monitor added twice needs two calls.
            this._registeredMonitors.Remove(monitorToUnregister);
        }
        public void Info(string text)
        {
            // Unlike Error and the calls below, this one is not filtered by a Log flag; every
            // monitor gets the text and handles it itself, e.g. MonitorToConsole writes it and
            // MonitorToApplicationInsights ignores it.
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.Info(text);
            }
        }
        public void ExceptionThrown(Exception exception, string message)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.ExceptionThrown(exception, message);
            }
        }

        public void CommandChannelIdle()
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.CommandChannelIdle();
            }
        }
        public void DataChannelIdle(string statusMelding)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.DataChannelIdle(statusMelding);
            }
        }
        public void Error(string text)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                // The flag is read on each call, so changing LogError on a registered monitor
                // affects the next message without registering it again.
                if (monitor.LogError)
                    monitor.Error(text);
            }
        }

        public void Verbose(string text)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                if (monitor.LogVerbose)
                    monitor.Verbose(text);
            }
        }

        public void Critical(string text)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                if (monitor.LogCritical)
                    monitor.Critical(text);
            }
        }

        public void Warning(string text)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                if (monitor.LogWarning)
                    monitor.Warning(text);
            }
        }

        public void Dependency(string dependencyTypeName, string target, string dependencyName, string data, DateTimeOffset startTime, TimeSpan duration, string resultCode, bool success)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            { 
                if (monitor.LogDependency)
                    monitor.Dependency(dependencyTypeName, target, dependencyName, data, startTime, duration, resultCode, success);
            }
        }

        public void Request(string replyBody)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                if (monitor.LogRequest)
                    monitor.Request(replyBody);
            }
        }

        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                if (monitor.LogPerformanceCounter)
                    monitor.PerformanceCounter(counter, metrics, properties);
            }
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.RetryException(exception, timeSpan, text);
            }
        }

        /// <summary>
        /// The identity setters reach every monitor regardless of Log flags, so each can tag later
        /// output; MonitorToApplicationInsights stores the values as global telemetry properties.
        /// </summary>
        public void SetProxyUid(Guid proxyUid)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.SetProxyUid(proxyUid);
            }
        }
        public void SetGarreraUid(Guid garreraUid)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.SetGarreraUid(garreraUid);
            }
        }
        public void SetLicentie(LicentieNummer licentieNr)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.SetLicentie(licentieNr);
            }
        }
        public void SetProxyVersion(string proxyVersion)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.SetProxyVersion(proxyVersion);
            }
        }
        public void SetGarreraVersion(string garreraVersion)
        {
            foreach (var monitor in this._registeredMonitors.ToArray())
            {
                monitor.SetGarreraVersion(garreraVersion);
            }
        }
        /// <summary>
        /// Matches the exact runtime type, so a subclass of MonitorToApplicationInsights is not
        /// found. Returns null when none is registered, and SingleOrDefault throws
        /// InvalidOperationException when two or more are.
        /// </summary>
        public MonitorToApplicationInsights AppInsightsMonitor => 
            _registeredMonitors.SingleOrDefault(x => x.GetType() == typeof(MonitorToApplicationInsights)) as MonitorToApplicationInsights;
    }
}
