/*
 * Enum of three reasons, with Unknown as the default zero value.
 */
namespace Garrera.Gateway.CloudContracts.Exceptions
{
    public enum GarreraLicenseNotRetrievedReasons
    {
        Unknown,
        GarreraLicenseNotAvailable,
        GarreraMainMessedUp
    }
}
