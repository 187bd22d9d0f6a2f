/*
 * Lets a component set the exit code that the application ends with.
 */
namespace Garrera.Connector.CommandLine.RunCommand
{
    internal interface IRunCommandExitCode
    {
        internal int ExitCodeToEndApplicationWith { get; set; }
    }
}
