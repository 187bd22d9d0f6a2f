using Garrera.Gateway.CloudIntegration.Domain;

namespace Garrera.Connector.Common.Constants
{
    internal static class GARRERAErpConstants
    {
        internal static class Databases
        {
            /// <summary>
            /// The system database that holds the administrations, users and licence.
            /// </summary>
            internal static readonly GarreraAdminCode QSysteem = new GarreraAdminCode("QSysteem");
        }
    }
}
