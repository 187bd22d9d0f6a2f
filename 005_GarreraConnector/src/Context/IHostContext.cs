/*
 * Machine facts for diagnostics: host name, OS version and architecture, and the terminal-server
 * session, plus a method to log them.
 */
namespace Garrera.Connector.Context
{
    internal interface IHostContext
    {
        string Hostname { get; }
        string OsVersion { get; }
        string OsArchitecture { get; }

        void WriteToLog();

        bool IsTerminalServerHosted { get; }
        string SessionName { get; }
    }
}
