/*
 * Numeric results of the install command, returned by the install handler as ints, with zero
 * meaning success.
 */
namespace Garrera.Connector.CommandLine.InstallCommand
{
    internal enum InstallCommandExitCodes
    {
        Success = 0,
        Unknown = 1,
        NoPermissions = 2,
        NoBinDirectory = 3,
        NoExternalsDirectory = 4,
        UnableToSetFilePermissions = 5
    }
}
