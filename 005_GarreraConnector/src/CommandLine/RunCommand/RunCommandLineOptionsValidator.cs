using FastEnumUtility;
using Garrera.Connector.Context;
using System;
using System.Collections.Generic;
using System.Linq;


namespace Garrera.Connector.CommandLine.RunCommand;


internal class RunCommandLineOptionsValidator
{
    /// <summary>
    /// Validates a <see cref="RunCommandLineOptions"/> object.
    /// </summary>
    /// <param name="agentCommandLineOptions">RunCommandLineOptions object to validate</param>
    /// <param name="errors">List of errors found</param>
    /// <returns>A bool specifying if the <see cref="RunCommandLineOptions"/> are valid</returns>
    internal static bool ValidateCommandLineArguments(RunCommandLineOptions agentCommandLineOptions, out string[] errors)
    {
        var errorList = new List<string>();
        errorList.AddRange(ValidateStartupType(agentCommandLineOptions));

        // Only return true if no errors were found
        if (errorList.Count > 0)
        {
            errors = errorList.ToArray();
            return false;
        }

        errors = Array.Empty<string>();
        return true;
    }

    /// <summary>
    /// Validated the startuptype command-line option.
    /// Returns the list of errors found.
    /// </summary>
    /// <param name="agentCommandLineOptions">CommandLineOptions object to validate</param>
    internal static List<string> ValidateStartupType(RunCommandLineOptions agentCommandLineOptions)
    {
        var errorList = new List<string>();

        // A null or empty value adds two errors, because the name lookup below also fails for it.
        if (String.IsNullOrEmpty(agentCommandLineOptions.StartupType))
        {
            errorList.Add(Resources.CommandLine__StartupType__Missing);
        }

        // FastEnum.GetNames gets all the startup types. By default the comparison is set to Ordinal making the command Case-Sensitive, setting a different option
        // gives us the opportunity to ignore Case-Sensitive commands.
        if (!FastEnum.GetNames<StartupType>().Contains(agentCommandLineOptions.StartupType!, StringComparer.InvariantCultureIgnoreCase))
        {
            errorList.Add(Resources.CommandLine__StartupType__WrongValue);
        }

        return errorList;
    }
}
