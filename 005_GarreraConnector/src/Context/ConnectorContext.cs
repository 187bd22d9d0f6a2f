/*
 * Describes the running connector: its startup type, parsed from the run options, plus build
 * version data, data root directory, boot time and identification. The startup type is parsed on
 * the first read of any Is* property and then cached. The boot time is taken when the object is
 * constructed. WriteToLog gathers these values into one structured log entry.
 */
using FastEnumUtility;
using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Connector.Common.FileSytem;
using Garrera.Connector.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Reflection;


namespace Garrera.Connector.Context;

internal class ConnectorContext : IConnectorContext
{
    private readonly RunCommandLineOptions _agentCommandLineOptions;
    private readonly ILogger<ConnectorContext> _logger;
    private readonly IConnectorIdentification _connectorIdentification;
    /// <summary>
    /// This starts at the enum's default value; while it equals StartupType.Unknown, each Is*
    /// getter parses again, so a parsed value of Unknown is parsed on every read.
    /// </summary>
    private StartupType _startupType;
    private DateTimeOffset _bootedTime;

    public ConnectorContext(RunCommandLineOptions agentCommandLineOptions, ILogger<ConnectorContext> logger, IHostContext hostContext, IGarreraErpContext garreraErpContext)
    {
        _agentCommandLineOptions = agentCommandLineOptions;
        // The identification is built here from the host and ERP contexts rather than injected.
        _connectorIdentification = new ConnectorIdentification(hostContext, garreraErpContext, logger);
        _logger = logger;
        // This records the UTC time at construction, not at process start.
        _bootedTime = DateTimeOffset.UtcNow;
    }


    /// <summary>
    /// Returns a bool specifying whether Garrera Connector is running as a interactive process.
    /// </summary>
    public bool IsInteractiveSession
    {
        get
        {
            if (_startupType == StartupType.Unknown)
            {
                _startupType = GetStartupType();
            }

            return _startupType.Equals(StartupType.Interactive);
        }
    }

    /// <summary>
    /// Returns a bool specifying whether Garrera Connector is running as a Windows service.
    /// </summary>
    public bool IsWindowsService
    {
        get
        {
            if (_startupType == StartupType.Unknown)
            {
                _startupType = GetStartupType();
            }
            return _startupType.Equals(StartupType.WindowsService);
        }
    }

    /// <summary>
    /// Returns a bool specifying whether Garrera Connector is run by Garrera ERP
    /// </summary>
    public bool IsRunByGarreraErpStandalone
    {
        get
        {
            if (_startupType == StartupType.Unknown)
            {
                _startupType = GetStartupType();
            }
            return _startupType.Equals(StartupType.GARRERAErpStandalone);
        }
    }

    public string AssemblyFileVersion => ThisAssembly.AssemblyFileVersion;

    public string GitCommit => ThisAssembly.AssemblyFileVersion;

    public string AssemblyInformationalVersion => ThisAssembly.AssemblyInformationalVersion;

    public DateTime GitCommitDate => ThisAssembly.GitCommitDate;

    public int ExitCode { get; set; }

    public string RootDirectory => ConnectorWellKnownDirectory.ConnectorDataRootPath.GetDirectory();

    public DateTimeOffset BootedTime => _bootedTime;

    public IConnectorIdentification Identification => _connectorIdentification;

    /// <summary>
    /// Writes System context information to the log
    /// </summary>
    public void WriteToLog()
    {
        // Reading IsInteractiveSession first triggers the startup-type parse, so a parse failure
        // is thrown from this call.
        _logger.LogInformation(
            "IsInteractiveSession: '{IsInteractiveSession}', " +
            "IsWindowsService: '{IsWindowsService}', " +
            "AssemblyFileVersion: '{AssemblyFileVersion}', " +
            "AssemblyInformationalVersion: '{AssemblyInformationalVersion}', " +
            "GitCommit: '{GitCommit}', " +
            "GitCommitDate: '{GitCommitDate}', " +
            "RootDirectory: '{RootDirectory}'",
            IsInteractiveSession,
            IsWindowsService,
            AssemblyFileVersion,
            AssemblyInformationalVersion,
            GitCommit,
            GitCommitDate,
            RootDirectory
           );
    }

    /// <summary>
    /// With ignoreCase, "windowsservice" and "WINDOWSSERVICE" both parse to WindowsService,
    /// matching the validator's case-insensitive name check; a value that names no member makes
    /// Parse throw.
    /// </summary>
    private StartupType GetStartupType()
    {
        // Attempt to parse the startup type
        return FastEnum.Parse<StartupType>(_agentCommandLineOptions.StartupType!, ignoreCase: true);
    }
}
