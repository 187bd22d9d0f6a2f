/*
 * Declares the "uninstall" verb, which takes no options of its own.
 */
using CommandLine;

#nullable enable

namespace Garrera.Connector.CommandLine.UninstallCommand;

[Verb("uninstall", isDefault: false, HelpText = "Uninstall the Garrera Connector Windows Service")]
internal class UninstallCommandLineOptions : BaseVerb
{
}
