/*
 * Prints the proxy's log calls to standard output, one Console.WriteLine per call, each prefixed
 * with the local time and a level tag. Configuration is bound onto a ConsoleMonitorSettings. Its
 * DetailedExceptions value is passed to MonitorHelper.Expand whenever an exception or retry is
 * printed. Performance counters, idle notifications and the Set identity calls write nothing.
 */
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using Polly;

namespace Garrera.Proxy.Service.Monitoring
{
    public class MonitorToConsole : ISpecificProxyMonitor
    {
        private readonly ConsoleMonitorSettings _monitorSettings;

        public MonitorToConsole(IConfiguration config)
        {
            _monitorSettings = new ConsoleMonitorSettings();
            // Bind fills the inherited MonitorSettings members from matching configuration keys.
            // Keys that are absent leave their defaults.
            config.Bind(_monitorSettings);
            // Defaults print verbose and request messages and leave dependencies and performance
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
        /// <summary>
        /// Adds nothing to MonitorSettings. Within this class only its DetailedExceptions value is
        /// read.
        /// </summary>
        private class ConsoleMonitorSettings : MonitorSettings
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

        private void Write(string line)
        {
            // "HH:mm:ss" is 24-hour local time with no date, so a line looks like "14:05:09 INFO:
            // started".
            Console.WriteLine($"{DateTime.Now.ToString("HH:mm:ss")} {line}");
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
            // The fields are joined with "\n", so only the first line carries the timestamp and
            // tag.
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
            // The leading "\r\n" puts the exception header on its own line below the timestamp.
            // Expand receives the header, the exception, the DetailedExceptions switch and a
            // newline-plus-two-spaces string, and its result replaces the line.
            var line = $"\r\nEXCEPTION: {text} ";
            line = MonitorHelper.Expand(line, exception, _monitorSettings.DetailedExceptions, "\r\n  ");
            Write(line);
        }

        public void RetryException(Exception exception, TimeSpan timeSpan, string text)
        {
            // The delay is printed in "c" format before the caller's text, so a two-second wait
            // reads "RETRY EXCEPTION: 00:00:02: text".
            var line = $"\r\nRETRY EXCEPTION: {timeSpan:c}: {text} ";
            line = MonitorHelper.Expand(line, exception, _monitorSettings.DetailedExceptions, "\r\n  ");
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

    }
}
