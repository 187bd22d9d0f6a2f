/*
 * Lets a using block write one JSON object into a JTokenWriter. Constructing the nested writer
 * writes the start of an object, and disposing it writes the matching end, so anything written
 * inside the block lands in that object.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Garrera.Gateway.CloudIntegration.Json
{
    public static class JTokenWriterHelpers
    {
        public static JTokenNestedWriter CreateNestedWriter(this JTokenWriter writer)
        {
            return new JTokenNestedWriter(writer);
        }
    }

    public class JTokenNestedWriter : IDisposable
    {
        private readonly JTokenWriter _writer;

        public JTokenNestedWriter(JTokenWriter writer)
        {
            this._writer = writer;
            writer.WriteStartObject();
        }

        public void Dispose()
        {
            _writer.WriteEndObject();
        }
    }
}
