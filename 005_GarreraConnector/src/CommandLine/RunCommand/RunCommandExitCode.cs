/*
 * Mutable holder for the exit code the run command ends with.
 */
#nullable enable

namespace Garrera.Connector.CommandLine.RunCommand;

internal class RunCommandExitCode : IRunCommandExitCode
{
    public int ExitCodeToEndApplicationWith
    {
        get;
        set;
    }
}
