using CommandLine;
using Garrera.Connector.Context;

#nullable enable

namespace Garrera.Connector.CommandLine.RunCommand;

/// <summary>
/// Default verb, used when no verb is given on the command line.
/// </summary>
[Verb("run", isDefault: true, HelpText = "Run the Garrera Connector")]
internal class RunCommandLineOptions : BaseVerb
{
    /// <summary>
    /// Optinal parameter to control how Garrera.Connector is starting
    /// </summary>
    [Option('s', "startuptype",
        Required = false,
        HelpText = nameof(Resources.CommandLine__StartupType),
        ResourceType = typeof(Resources),
        Default = "interactive"
        )]
    public string? StartupType { get; set; }


    /// <summary>
    /// Optinal parameter to control if GARRERA.Connector should push log output to the console
    /// </summary>
    [Option('c', "console-logging",
        Required = false,
        HelpText = nameof(Resources.CommandLine__ConsoleLogging),
        ResourceType = typeof(Resources),
        Default = false
        )]
    public bool ConsoleLogging { get; set; }


    /// <summary>
    /// Optinal parameter to control if Garrera.Connector should put more detailed log statements in case of an error
    /// </summary>
    [Option('v', "verbose",
        Required = false,
        HelpText = nameof(Resources.CommandLine__Verbose),
        ResourceType = typeof(Resources),
        Default = false
        )]
    public bool Verbose { get; set; }


}
