/*
 * A write-only Json.NET converter that writes a Status of 0 and then the first row of a SQL
 * Anywhere data reader as flat name/value properties. WriteJson wraps this in an object, while the
 * static Write can also be called on its own, with statistics, to add properties to an object the
 * caller has already opened. Because CanRead is false, deserialization never reaches ReadJson.
 */
using Newtonsoft.Json;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using System;
using System.Linq;
using Sap.Data.SQLAnywhere;
using System.Data;
using Newtonsoft.Json.Linq;

namespace Garrera.Connector.Repos
{
    internal class SaWebServicesResultsetDataReaderJsonConverter : JsonConverter
    {
        private readonly Type[] _types;

        /// <summary>
        /// The given types alone decide CanConvert, so an empty list converts nothing.
        /// </summary>
        public SaWebServicesResultsetDataReaderJsonConverter(params Type[] types)
        {
            _types = types;
        }

        public SaWebServicesResultsetDataReaderJsonConverter()
        {
            _types = new[] { typeof(SADataReader) };
        }

        public override void WriteJson(JsonWriter writer, object reader, JsonSerializer serializer)
        {

            var dr = reader as SADataReader;

            if (dr == null)
            {
                throw new Exception("Can only handle SADataReader");
            }

            writer.WriteStartObject();

            // Write adds properties only, so the braces are written here, and a null statistics
            // object means no row count is recorded.
            Write(writer, dr, null);
            writer.WriteEndObject();

        }


        public static void Write(JsonWriter writer, SADataReader dr, CallStoredProcedureHandlerStatisticsOutputStatistics statistics)
        {
            writer.WritePropertyName("Status");
            writer.WriteValue(0);
            long rowcounter = 0;

            // Only the first row is read, so rowcounter ends as 0 or 1; a reader with three rows
            // writes and counts one.
            if (dr.HasRows && dr.Read())
            {
                int fieldCount = dr.FieldCount;

                for (int i = 0; i < fieldCount; i++)
                {

                    string name = dr.GetName(i);
                    object value = dr.GetValue(i);

                    // Column names become property names exactly as they are, so two columns with
                    // the same name give two properties with that name.
                    writer.WritePropertyName(name);
                    writer.WriteValue(value);

                }
                rowcounter++;
            }

            // The count is recorded only when both the statistics object and its dictionary exist.
            if (statistics?.NumberOfRowsByResultSet != null)
            {
                statistics.NumberOfRowsByResultSet.Add("webservices2.0", rowcounter);
            }
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        public override bool CanRead
        {
            get { return false; }
        }

        public override bool CanConvert(Type objectType)
        {
            return _types.Any(t => t == objectType);
        }
    }
}
