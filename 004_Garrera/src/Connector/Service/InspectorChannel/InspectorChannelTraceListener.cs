/*
 * Routes JSON-RPC trace events to the console, prefixing each line with its severity and the name
 * of the JsonRpc.TraceEvents value whose number is the event id. The id-only and format overloads
 * both pass into the message overload. Write and WriteLine output is dropped, so only TraceEvent
 * calls produce lines.
 */
using Garrera.Proxy.Service;
using StreamJsonRpc;
using System;
using System.Diagnostics;

namespace Garrera.Connector.Service.InspectorChannel
{
    class InspectorChannelTraceListener : TraceListener
    {
        private OperationalContext _operationalContext;

        public InspectorChannelTraceListener(OperationalContext operationalContext)
        {
            _operationalContext = operationalContext;
        }


        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id)
        {
            // An event without a message still prints its level and name, followed by an empty
            // message.
            TraceEvent(eventCache, source, eventType, id, string.Empty);
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string message)
        {
            var traceEvent = (JsonRpc.TraceEvents)id;
            // Enum.GetName returns null for an id with no matching TraceEvents value, and
            // concatenation turns that into an empty name, giving a line such as "Error: :
            // message".
            var name = Enum.GetName(typeof(JsonRpc.TraceEvents), traceEvent);
            switch (eventType)
            {
                case TraceEventType.Critical:
                    Console.WriteLine("Critical: " + name + ": " + message);
                    break;
                case TraceEventType.Error:
                    Console.WriteLine("Error: " + name + ": " + message);
                    break;
                case TraceEventType.Information:
                    Console.WriteLine("Info: " + name + ": " + message);
                    break;
                case TraceEventType.Verbose:
                    Console.WriteLine("Verbose: " + name + ": " + message);
                    break;
                case TraceEventType.Warning:
                    Console.WriteLine("Warning: " + name + ": " + message);
                    break;
                // Any other level, such as Start or Stop, is printed with the Verbose prefix.
                default:
                    Console.WriteLine("Verbose: " + name + ": " + message);
                    break;
            }
        }

        public override void TraceEvent(TraceEventCache eventCache, string source, TraceEventType eventType, int id, string format, params object[] args)
        {
            var logString = string.Format(format, args);
            TraceEvent(eventCache, source, eventType, id, logString);
        }

        public override void Write(string message)
        {
            // Don't write anything

        }
        public override void WriteLine(string message)
        {
            // Don't write anything
        }
    }
}
