/*
 * Serializes an SADataReader that returns several result sets into one JSON object. The first
 * result set supplies the names, one row per later set, taken from column 0. Write emits a
 * "__HEAD" object with result "OkMultiRSWithData" and the list of names. Then comes one property
 * per following result set, holding an array of row objects keyed by column name, and finally a
 * "__TAIL" object with the number of names and the number of sets written. WriteJson wraps this in
 * an outer object for JsonConvert; Write can also be called inside an object that another writer
 * has already opened.
 */
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garrera.Connector.Repos
{
    internal class SaMultiResultsetDataReaderJsonConverter : JsonConverter
    {
        /// <summary>
        /// CanConvert matches these exact types only; a subclass of a listed type is not accepted.
        /// </summary>
        readonly Type[] _types;

        /// <summary>
        /// Called with no types, params yields an empty array and the converter then accepts
        /// nothing.
        /// </summary>
        public SaMultiResultsetDataReaderJsonConverter(params Type[] types)
        {
            this._types = types;
        }
        public SaMultiResultsetDataReaderJsonConverter()
        {
            _types = new[] { typeof(SADataReader) };
        }

        public override void WriteJson(JsonWriter writer, object reader, JsonSerializer serializer)
        {
            // Any other object throws before anything is written.
            SADataReader dr = reader as SADataReader;
            if (dr == null)
                throw new Exception("Can only handle SADataReader");

            writer.WriteStartObject();

            Write(writer, dr, null, null);
            writer.WriteEndObject();
        }

        public static void Write(JsonWriter writer, SADataReader dr, 
            CallStoredProcedureHandlerStatisticsOutputStatistics statistics, Action<string, object> tap = null)
        {
            // read first record in the result set, this possibly contains strings with type names not to be send to the client
            List<string> names = new List<string>();
            // Consumes the whole first result set; a value in column 0 that is not a string is
            // stored as null by the as cast.
            while (dr.Read())
            {
                names.Add(dr.GetValue(0) as string);
            }
            writer.WritePropertyName("__HEAD");
            writer.WriteStartObject();
            writer.WritePropertyName("result");
            writer.WriteValue("OkMultiRSWithData");
            writer.WritePropertyName("types");
            writer.WriteStartArray();
            foreach(string s in names)
            {
                writer.WriteValue(s);
            }
            writer.WriteEndArray();
            writer.WriteEndObject();

            // continue reading underlying records
            int setNr = 0; 
            // NextResult moves past the names set, so the first data set pairs with names[0].
            while (dr.NextResult())
            {
                // Sets are written only while a name exists for them. E.g. 2 names and 3 data sets
                // write 2 properties and stop at the third, flagging MoreResultSetsDetected only
                // when statistics were passed in.
                if (setNr < names.Count)
                {
                    writer.WritePropertyName(names[setNr]);
                }
                else
                {
                    if (statistics == null)
                        break;

                    // we have more resultsets detected then having been filled with a
                    // resultset name. Note it in our statistics and stop reporting further resultsets
                    statistics.MoreResultSetsDetected = true;
                    break; 
                }
                writer.WriteStartArray();
                long resultSetRows = 0;
                while (dr.Read())
                {
                    resultSetRows++;
                    int columnCount = dr.FieldCount;
                    writer.WriteStartObject();
                    for (int i = 0; i < columnCount; i++)
                    {
                        string columnName = dr.GetName(i);
                        var value = dr.GetValue(i);
                        // in some cases we want to change the value of a column (garrera1 form :-)
                        if (tap != null)
                        {
                            // tap is called with each column name and value just before the pair
                            // is written.
                            tap(columnName, value);
                        }
                        writer.WritePropertyName(columnName);
                        writer.WriteValue(value);
                    }
                    // do not reapply option
                    tap = null; 
                    // tap was cleared after the first row read, so it applies only to the first
                    // row of the first set that has rows.
                    writer.WriteEndObject();

                }
                
                // Row counts are recorded under the set's name only when the statistics object
                // carries a collection for them.
                if (statistics?.NumberOfRowsByResultSet != null)
                {
                    statistics.NumberOfRowsByResultSet.Add(names[setNr], resultSetRows);
                }

                writer.WriteEndArray();

                setNr++;
            }
            // numofsets is below numofsetnames when the reader returned fewer data sets than
            // names.
            writer.WritePropertyName("__TAIL");
            writer.WriteStartObject();
            writer.WritePropertyName("numofsetnames");
            writer.WriteValue(names.Count);
            writer.WritePropertyName("numofsets");
            writer.WriteValue(setNr);
            writer.WriteEndObject();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Nothing to read; CanRead is false
            throw new NotImplementedException("Unnecessary because CanRead is false. The type will skip the converter.");
        }

        /// <summary>
        /// With CanRead false, Json.NET does not use this converter when reading, so ReadJson is
        /// not reached.
        /// </summary>
        public override bool CanRead => false;

        public override bool CanConvert(Type objectType)
        => _types.Any(t => t == objectType);

    }
}
