/*
 * Wraps a licence number string, and its nested converter serializes it as a bare JSON string
 * instead of an object.
 */
using System;
using Newtonsoft.Json;

namespace Garrera.Gateway.CloudContracts.Models
{
    /// <summary>
    /// A Garrera licence number. It travels as a plain JSON string.
    /// </summary>
    [JsonConverter(typeof(LicentieNummerJsonConverter))]
    public sealed class LicentieNummer
    {
        private readonly string _value;

        public LicentieNummer(string value)
        {
            _value = value;
        }

        /// <summary>
        /// A null string gives an instance holding null, not a null reference.
        /// </summary>
        public static explicit operator LicentieNummer(string value) => new LicentieNummer(value);

        public override string ToString() => _value;

        private sealed class LicentieNummerJsonConverter : JsonConverter<LicentieNummer>
        {
            public override void WriteJson(JsonWriter writer, LicentieNummer value, JsonSerializer serializer) =>
                writer.WriteValue(value?._value);

            /// <summary>
            /// A JSON null becomes a null reference; any other token is converted to a string, so
            /// the number 12345 reads as "12345".
            /// </summary>
            public override LicentieNummer ReadJson(JsonReader reader, Type objectType, LicentieNummer existingValue, bool hasExistingValue, JsonSerializer serializer) =>
                reader.TokenType == JsonToken.Null ? null : new LicentieNummer(Convert.ToString(reader.Value));
        }
    }
}
