/*
 * Holds fixed names for the production proxy service and gateway endpoint, a collection database
 * and collection id, and a default instrumentation key.
 */
namespace Garrera.Gateway.CloudIntegration
{
    public class ConfigDefaults
    {
        public const string ProductionProxyServiceName = "Garrera5.Proxy";
        public const string ProductionGatewayEndpointBocas = "https://gate.example";
        public const string CollectionDatabase = "Garrera5Licenties";
        public const string CollectionId = "Garrera5Aanmeldingen";
        public const string ProxyDefaultInstrumentationKey = "00000000-0000-0000-0000-000000000000";
    }
}
