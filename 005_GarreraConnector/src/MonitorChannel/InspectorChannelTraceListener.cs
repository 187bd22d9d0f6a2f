/*
 * Turns StreamJsonRpc trace events into console lines of the form "Level: EventName: message",
 * naming each event by casting its id to JsonRpc.TraceEvents. The format overload and the id-only
 * overload both funnel into the message overload, so every event takes one output path. Plain
 * Write and WriteLine calls produce nothing.
 */
using StreamJsonRpc;
using System;
using System.Diagnostics;

namespace Garrera.Connector.MonitorChannel
{
    internal class InspectorChannelTraceListener : TraceListener
    {
        private OperationalContext _operationalContext;

        public InspectorChannelTraceListener(OperationalContext operationalContext)
        {
            _operationalContext = operationalContext;
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            // Passes an empty message so the event is still printed with its name.
            TraceEvent(eventCache, source, eventType, id, string.Empty);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string? message)
        {
            // An id that matches no enum member gives a null name, which concatenates as empty,
            // for example "Warning: : text".
            var enumValue = (JsonRpc.TraceEvents)id;
            var enumName = Enum.GetName(typeof(JsonRpc.TraceEvents), enumValue);
            switch (eventType)
            {
                case TraceEventType.Critical:
                    Console.WriteLine("Critical: " + enumName + ": " + message);
                    break;
                case TraceEventType.Error:
                    Console.WriteLine("Error: " + enumName + ": " + message);
                    break;
                case TraceEventType.Information:
                    Console.WriteLine("Info: " + enumName + ": " + message);
                    break;
                case TraceEventType.Verbose:
                    Console.WriteLine("Verbose: " + enumName + ": " + message);
                    break;
                case TraceEventType.Warning:
                    Console.WriteLine("Warning: " + enumName + ": " + message);
                    break;
                // Event types outside the five listed, such as Start or Stop, are printed with the
                // Verbose label.
                default:
                    Console.WriteLine("Verbose: " + enumName + ": " + message);
                    break;
            }

        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string? format, params object?[]? args)
        {
            // Formats first, then hands the result to the message overload for printing.
            var logLine = string.Format(format!, args!);
            TraceEvent(eventCache, source, eventType, id, logLine);
        }

        public override void Write(string? message)
        {
            //writing is ignored
        }

        public override void WriteLine(string? message)
        {
            //writing is ignored
        }
    }
}
