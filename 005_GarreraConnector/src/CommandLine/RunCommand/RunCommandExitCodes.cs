/*
 * Exit codes of the run command, ranging from a clean agent exit to invalid command-line
 * arguments.
 */
namespace Garrera.Connector.CommandLine.RunCommand
{
    internal enum RunCommandExitCodes
    {
        AgentExitWithoutError = 0,
        AgentExitWithTerminatedError = 1,
        AgentExitWithError = 2,
        AgentUpdateInProcess = 3,
        CommandLineArgumentsWereInvalid = 4
    }
}
