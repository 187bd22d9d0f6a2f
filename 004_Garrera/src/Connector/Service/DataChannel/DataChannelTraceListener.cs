/*
 * Forwards StreamJsonRpc trace output to the proxy monitor. Each event's numeric id is turned into
 * its JsonRpc.TraceEvents name, and the event type chooses the monitor level. Raw Write and
 * WriteLine text is forwarded only when monitorData is true.
 */
using System;
using System.Diagnostics;
using System.Resources;
using Garrera.Gateway.CloudIntegration;
using StreamJsonRpc;

namespace Garrera.Connector.Service.DataChannel
{
    class DataChannelTraceListener : TraceListener
    {
        /// <summary>
        /// Off by default, so raw writes are dropped unless the caller asks for them.
        /// </summary>
        private bool _monitorData;

        public IProxyMonitor Monitor { get; }

        public DataChannelTraceListener(IProxyMonitor monitor, bool monitorData =  false)
        {
            Monitor = monitor;
            _monitorData = monitorData;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            // Events without a message are logged as the event name followed by an empty message.
            TraceEvent(eventCache, source, eventType, id, string.Empty);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            // If the id is not a defined TraceEvents value, Enum.GetName returns null and the log
            // line starts with just ": ".
            var evId = (JsonRpc.TraceEvents)id;
            var name = Enum.GetName(typeof(JsonRpc.TraceEvents), evId);
            switch (eventType)
            {
                case TraceEventType.Critical:
                    Monitor.Critical(name + ": " + message);
                    break;
                case TraceEventType.Error:
                    Monitor.Error(name + ": " + message);
                    break;
                case TraceEventType.Warning:
                    Monitor.Warning(name + ": " + message);
                    break;
                case TraceEventType.Information:
                    Monitor.Info(name + ": " + message);
                    break;
                case TraceEventType.Verbose:
                    Monitor.Verbose(name + ": " + message);
                    break;
                // Start, Stop, Suspend, Resume and Transfer events are logged at Verbose level.
                default:
                    Monitor.Verbose(name + ": " + message);
                    break;



            }

        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            // Builds the message with string.Format, then reuses the single-message overload so
            // the level mapping lives in one place.
            var message = string.Format(format, args);
            TraceEvent(eventCache, source, eventType, id, message);
        }
        public override void Write(string message)
        {
            if (_monitorData) Monitor.Verbose(message ?? "");
        }
        public override void WriteLine(string message)
        {
            if (_monitorData) Monitor.Verbose(message ?? "");
        }

    }


}
