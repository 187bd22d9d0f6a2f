/*
 * Declares the non-default "install" verb and its two boolean switches, which the command-line
 * parser leaves false unless they are passed on the command line.
 */
using CommandLine;

#nullable enable

namespace Garrera.Connector.CommandLine.InstallCommand;

[Verb("install", isDefault: false, HelpText = "Install the Garrera Connector as Windows Service")]
internal class InstallCommandLineOptions : BaseVerb
{
    [Option("do-not-start-after-install", HelpText = "Start the Garrera Connector Windows Service after installation", Default = false)]
    public bool DoNotStartAfterInstallation { get; set; }

    [Option("run-from-windows-installer", HelpText = "This command is run from the Windows Installer", Default = false, Hidden = false)]
    public bool RunFromWindowsInstaller { get; set; }
}
