/*
 * Extends Newtonsoft's JTokenWriter, which builds a JToken tree in memory rather than writing
 * text. Every override here only forwards to the base implementation, so the writer behaves like a
 * plain JTokenWriter. The console helpers are marked Conditional("DEBUG"): calls to them are left
 * out wherever the DEBUG symbol is not defined.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Diagnostics;

namespace Garrera.Connector.Repos
{
    // Dit is een dead end blijkbaar
    internal class LoggingJsonWriter : JTokenWriter
    {
        private int _indent;
        public LoggingJsonWriter() : base()
        {}

        /// <summary>
        /// Writes without a newline in green, then restores the colour the console had before.
        /// </summary>
        [Conditional("DEBUG")]
        void Log(string line)
        {
            var c = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Green;
            Console.Write(line);
            Console.ForegroundColor = c;
        }
        [Conditional("DEBUG")]
        void LogNl(int indent, string line)
        {
            var spaces = new string(' ', indent * 2);
        }
        /// <summary>
        /// Unlike the other helpers, this leaves the console colour set to white afterwards.
        /// </summary>
        [Conditional("DEBUG")]
        public void White()
        {
            Console.ForegroundColor = ConsoleColor.White;
        }

        /// <summary>
        /// Starts a new line before the text, unlike Log, and restores the previous colour
        /// afterwards.
        /// </summary>
        [Conditional("DEBUG")]
        public void WriteCyan(string line)
        {
           var c = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write("\n" + line);
            Console.ForegroundColor = c;
        }
        public override void WriteStartArray()
        {
            base.WriteStartArray();
        }

        public override void WriteEndArray()
        {
            base.WriteEndArray();
        }

        public override void WriteStartObject()
        {
            base.WriteStartObject();
        }

        public override void WriteEndObject()
        {
            base.WriteEndObject();
        }

        public override void WritePropertyName(string name)
        {
            base.WritePropertyName(name);
        }

        public override void WriteNull()
        {
            base.WriteNull();
        }

        public override void WriteValue(bool value)
        {
            base.WriteValue(value);
        }

        public override void WriteValue(string value)
        {
            base.WriteValue(value);
        }
        public override void WriteValue(object value)
        {
            base.WriteValue(value);
        }

    }
}
