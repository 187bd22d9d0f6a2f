namespace Garrera.Connector
{
    /// <summary>
    /// Texts of the command line. Public, because the command line parser reads the help texts
    /// through it.
    /// </summary>
    public static class Resources
    {
        public static string CommandLine__StartupType => "How the Garrera Connector is started: Interactive, WindowsService or GARRERAErpStandalone.";

        public static string CommandLine__ConsoleLogging => "Write the log output to the console.";

        public static string CommandLine__Verbose => "Write more detail to the log.";

        public static string CommandLine__StartupType__Missing => "The startup type is missing.";

        public static string CommandLine__StartupType__WrongValue => "The startup type is not one of Interactive, WindowsService or GARRERAErpStandalone.";
    }
}
