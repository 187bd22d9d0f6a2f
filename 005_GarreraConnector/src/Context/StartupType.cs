/*
 * Ways the connector can be launched. Unknown is zero, so it is the default value.
 */
namespace Garrera.Connector.Context
{
    public enum StartupType
    {
        Unknown,
        Interactive,
        WindowsService,
        GARRERAErpStandalone
    }
}
