/*
 * Fans every monitoring call out to a list of registered per-target monitors, so callers log
 * through one object while each target decides what it keeps. RegisterMonitor and
 * UnRegisterMonitor change the list, and every other public method loops over it in registration
 * order, forwarding the same arguments. Error, Verbose, Critical, Warning, Dependency, Request and
 * PerformanceCounter reach only monitors whose matching Log flag is set. The remaining calls go to
 * all of them. MonitorHelper adds an extension method that appends an exception chain to a log
 * line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;

namespace Garrera.Proxy.Service.Monitoring
{
    /// <summary>
    /// Registered diferent logmethods
    /// </summary>
    public class MonitorDispatcher : IProxyMonitor, IMonitorManager
    {
        /// <summary>
        /// Plain list with no locking. It must not be changed while a dispatch loop is running,
        /// from the same thread or another one, because List enumeration then throws
        /// InvalidOperationException.
        /// </summary>
        private List<ISpecificProxyMonitor> _registeredMonitors;

        public MonitorDispatcher() : base()
        {
            _registeredMonitors = new List<ISpecificProxyMonitor>();
        }

        /// <summary>
        /// Duplicates are not checked, so a monitor added twice receives every forwarded call
        /// twice.
        /// </summary>
        public void RegisterMonitor(ISpecificProxyMonitor monitorToRegister)
        {
            _registeredMonitors.Add(monitorToRegister);
        }

        /// <summary>
        /// List.Remove drops only the first matching entry, so a monitor registered twice needs two
        /// calls to be removed fully.
        /// </summary>
        public void UnRegisterMonitor(ISpecificProxyMonitor monitorToUnregister)
        {
            _registeredMonitors.Remove(monitorToUnregister);
        }

        /// <summary>
        /// No flag is checked here, so every registered monitor receives Info. An exception from
        /// one monitor ends the loop, and monitors later in the list miss that call; the same holds
        /// for every method below.
        /// </summary>
        public void Info(string text)
        {
            foreach (var item in _registeredMonitors)
            {
                item.Info(text);
            }
        }
        public void ExceptionThrown(Exception exception, string message)
        {
            foreach (var item in _registeredMonitors)
            {
                item.ExceptionThrown(exception, message);
            }
        }
        public void CommandChannelIdle()
        {
            foreach (var item in _registeredMonitors)
            {
                item.CommandChannelIdle();
            }
        }

        public void DataChannelIdle(string statusMelding)
        {
            foreach (var item in _registeredMonitors)
            {
                item.DataChannelIdle(statusMelding);
            }
        }

        /// <summary>
        /// Filtering is per monitor. With two monitors where only the first has LogError set, only
        /// the first receives the text.
        /// </summary>
        public void Error(string text)
        {
            foreach (var item in _registeredMonitors)
            {
                if (item.LogError)
                {
                    item.Error(text);
                }
            }
        }

        public void Verbose(string text)
        {
            foreach (var item in _registeredMonitors)
            {
                if (item.LogVerbose)
                {
                    item.Verbose(text);
                }
            }
        }

        public void Critical(string text)
        {
            foreach (var item in _registeredMonitors)
            {
                if (item.LogCritical)
                {
                    item.Critical(text);
                }
            }
        }

        public void Warning(string text)
        {
            foreach (var item in _registeredMonitors)
            {
                if (item.LogWarning)
                {
                    item.Warning(text);
                }
            }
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
            foreach (var item in _registeredMonitors)
            {
                if (item.LogDependency)
                {
                    item.Dependency(dependencyTypeName,
                          target,
                          dependencyName,
                          data,
                          startTime,
                          duration,
                          resultCode,
                          success);
                }
            }
        }

        public void Request(string replyBody)
        {
            foreach (var item in _registeredMonitors)
            {
                if (item.LogRequest)
                {
                    item.Request(replyBody);
                }
            }
        }

        /// <summary>
        /// properties may be null and is passed through as is. Every monitor receives the same
        /// metrics and properties dictionary instances.
        /// </summary>
        public void PerformanceCounter(string counter, IDictionary<string, double> metrics, IDictionary<string, string> properties = null)
        {
            foreach (var item in _registeredMonitors)
            {
                if (item.LogPerformanceCounter)
                {
                    item.PerformanceCounter(counter, metrics, properties);
                }
            }
        }


        public void RetryException(
            Exception exception,
            TimeSpan timeSpan,
            string text)
        {
            foreach (var item in _registeredMonitors)
            {
                item.RetryException(exception,
                                    timeSpan,
                                    text);
            }
        }

        /// <summary>
        /// The Set methods store nothing in the dispatcher. They reach only monitors registered at
        /// the time of the call, so a monitor registered later never sees values set before it was
        /// added.
        /// </summary>
        public void SetProxyUid(Guid proxyUid)
        {
            foreach (var item in _registeredMonitors)
            {
                item.SetProxyUid(proxyUid);
            }
        }

        public void SetGarreraUid(Guid garreraUid)
        {
            foreach (var item in _registeredMonitors)
            {
                item.SetGarreraUid(garreraUid);
            }
        }

        public void SetLicentie(LicentieNummer licentieNr)
        {
            foreach (var item in _registeredMonitors)
            {
                item.SetLicentie(licentieNr);
            }
        }

        public void SetProxyVersion(string proxyVersion)
        {
            foreach (var item in _registeredMonitors)
            {
                item.SetProxyVersion(proxyVersion);
            }
        }

        public void SetGarreraVersion(string garreraVersion)
        {
            foreach (var item in _registeredMonitors)
            {
                item.SetGarreraVersion(garreraVersion);
            }
        }

        /// <summary>
        /// Evaluated on every access. It matches the exact runtime type, so a subclass is not
        /// found. It returns null when no such monitor is registered, and SingleOrDefault throws
        /// InvalidOperationException when two are.
        /// </summary>
        public MonitorToApplicationInsights AppInsightsMonitor =>
            _registeredMonitors.SingleOrDefault(x => x.GetType() == typeof(MonitorToApplicationInsights)) as
                MonitorToApplicationInsights;
    }

    public static class MonitorHelper
    {
        /// <summary>
        /// Appends one entry per exception in the InnerException chain, outermost first, each
        /// prefixed by lead. Example: line "Failed" with an IOException whose message is "disk", no
        /// inner exception and detailedExceptions false gives "Failed", then lead, then "disk
        /// (IOException)". A null exception returns line unchanged.
        /// </summary>
        public static string Expand(
            this string line,
            Exception exception,
            bool detailedExceptions,
            string lead = "\r\n  ")
        {
            while (exception != null)
            {
                if (detailedExceptions)
                {
                    line = $"{line}{lead}{exception.Message} ({exception.GetType().Name})";
                    // The stack trace gets its own lead-prefixed entry after the message. An
                    // exception that was never thrown has a null StackTrace, which interpolates as
                    // an empty string.
                    line = $"{line}{lead}{exception.StackTrace}";
                }
                else
                {
                    line = $"{line}{lead}{exception.Message} ({exception.GetType().Name})";
                }

                exception = exception.InnerException;
            }
            return line;
        }
    }

    
}
