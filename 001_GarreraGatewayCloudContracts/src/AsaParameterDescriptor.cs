/*
 * Carries database and CLR type metadata for one parameter, namely type names plus precision,
 * scale and size, as a JSON object. Opt-in serialization writes only the annotated properties,
 * each under its own name.
 */
using Newtonsoft.Json;

namespace Garrera.Gateway.CloudContracts
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AsaParameterDescriptor
    {
        [JsonProperty(PropertyName = "SADbType")]
        public string SADbType { get; set; }

        [JsonProperty(PropertyName = "DbType")]
        public string DbType { get; set; }

        [JsonProperty(PropertyName = "Precision")]
        public byte Precision { get; set; }

        [JsonProperty(PropertyName = "Scale")]
        public byte Scale { get; set; }

        [JsonProperty(PropertyName = "Size")]
        public int Size { get; set; }

        [JsonProperty(PropertyName = "ClrType")]
        public string ClrType { get; set; }
    }
}
