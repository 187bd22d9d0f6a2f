/*
 * Command message with the same shape as PuertoCommandDto. TypeNameHandling.Objects records the
 * concrete subclass so the abstract TrifactCommandParameters can be deserialized back.
 */
using Newtonsoft.Json;

namespace Garrera.Gateway.CloudIntegration
{
    public class TrifactCommandDto
    {
        public const string LoadApiSet = "LoadApiSet";
        public const string ReLoadAllApiSets = "ReLoadAllApiSets";

        public string Code { get; set; }

        [JsonProperty(TypeNameHandling = TypeNameHandling.Objects)]
        public TrifactCommandParameters Parameters { get; set; }

        public string ApiSetId { get; set; }
    }
    public abstract class TrifactCommandParameters
    {
    }
}
