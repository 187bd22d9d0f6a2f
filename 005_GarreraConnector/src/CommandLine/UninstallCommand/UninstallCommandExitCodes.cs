/*
 * Uninstall command results: zero means success, two means missing permissions, one means anything
 * else.
 */
namespace Garrera.Connector.CommandLine.UninstallCommand
{
    internal enum UninstallCommandExitCodes
    {
        Success = 0,
        Unknown = 1,
        NoPermissions = 2
    }
}
