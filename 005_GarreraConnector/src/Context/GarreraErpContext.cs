/*
 * Exposes facts about the installed ERP product: install directory, build, standalone flag,
 * database path, server name, and whether its database service is running. Values come from
 * DatabaseConnectionOptions when they are set and not blank. Otherwise they come from a
 * Garrera5Registry object that is created on first use. The cached properties keep their first
 * non-null result, while GarreraErpApplicationDataPath and IsGarreraErpDBServerRunning are
 * evaluated on every read.
 */
using Garrera.Connector.Repos.DataAccess;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;


namespace Garrera.Connector.Context;

internal class GarreraErpContext : IGarreraErpContext
{
    /// <summary>
    /// Lazy delays the registry object until a property needs it, and its default thread-safe mode
    /// creates only one instance.
    /// </summary>
    private readonly Lazy<Garrera5Registry> _garrera5Registry;
    private readonly ILogger<GarreraErpContext> _logger;
    /// <summary>
    /// This may be null; every read below uses ?., so a null options object behaves like unset
    /// values.
    /// </summary>
    private IOptions<DatabaseConnectionOptions>? _databaseConnectionOptions;
    private string? _garreraErpInstallDirectory;
    private string? _garreraErpBuild;
    /// <summary>
    /// Nullable so that a cached false can be told apart from a value not yet read.
    /// </summary>
    private bool? _isStandAlone;
    private string? _garreraErpDatabasePath;
    private string? _garreraErpServerName;

    public GarreraErpContext(ILogger<GarreraErpContext> logger, IOptions<DatabaseConnectionOptions>? databaseConnectionOptions)
    {
        _garrera5Registry = new Lazy<Garrera5Registry>(() =>
        {
            return new Garrera5Registry();
        });
        _logger = logger;
        _databaseConnectionOptions = databaseConnectionOptions;
    }

    public string GarreraErpInstallDirectory
    {
        get
        {
            // Only non-null values are cached, so a null result is fetched again on the next read.
            if (_garreraErpInstallDirectory is null)
            {
                _garreraErpInstallDirectory = GetGarreraErpInstallDirectory();
            }
            return _garreraErpInstallDirectory;
        }
    }
    public string GarreraErpBuild
    {
        get
        {
            if (_garreraErpBuild is null)
            {
                _garreraErpBuild = GetGarreraErpBuild();
            }
            return _garreraErpBuild;
        }
    }

    public bool IsStandaloneByRegistry
    {
        get
        {
            if (!_isStandAlone.HasValue)
            {
                _isStandAlone = _garrera5Registry.Value.IsStandAlone;
            }
            return _isStandAlone.Value;
        }
    }

    public string GarreraErpDatabasePath
    {
        get
        {
            if (_garreraErpDatabasePath is null)
            {
                _garreraErpDatabasePath = GetGarreraDatabasePath();
            }
            return _garreraErpDatabasePath;
        }
    }
    public string GarreraErpServerName
    {
        get
        {
            if (_garreraErpServerName is null)
            {
                _garreraErpServerName = GetGarreraErpServerName();
            }
            return _garreraErpServerName;
        }
    }

    public string GarreraErpApplicationDataPath => _garrera5Registry.Value.ApplicationDataPath;

    public bool IsGarreraErpDBServerRunning
    {
        get
        {
            // The service list is queried again on each read.
            string nameOfGarrera5DbService = _garrera5Registry.Value.ServerServiceName;

            // This call throws an access denied exception on hosted terminal server
            ServiceController? serverService = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == nameOfGarrera5DbService);

            // No service with exactly that name gives false, as does any status other than
            // Running, such as StartPending.
            if (serverService is null)
            {
                return false;
            }

            return serverService.Status == ServiceControllerStatus.Running;
        }
    }

    public IDictionary<string, string> AllGarreraErpRegistryKeys => _garrera5Registry.Value.GetDictionaryContainingAllRegistrySettings;

    public Garrera5Registry Garrera5Registry => _garrera5Registry.Value;

    private string GetGarreraErpInstallDirectory()
    {
        // Blank configured values count as unset; for example, a GarreraInstallDirectory of "   "
        // falls back to the registry value.
        if (!String.IsNullOrWhiteSpace(_databaseConnectionOptions?.Value.GarreraInstallDirectory))
        {
            return _databaseConnectionOptions?.Value.GarreraInstallDirectory!;
        }

        return _garrera5Registry.Value.GarreraInstallDirectory()!;
    }

    private string GetGarreraDatabasePath()
    {
        if (!String.IsNullOrWhiteSpace(_databaseConnectionOptions?.Value.GarreraDatabasePath))
        {
            // Only the configured path has environment variables expanded; for example,
            // "%ProgramData%\Db" becomes a full folder path, while ServerAdminsPath is returned as
            // stored.
            return Environment.ExpandEnvironmentVariables(_databaseConnectionOptions?.Value.GarreraDatabasePath!);
        }

        return _garrera5Registry.Value.ServerAdminsPath;
    }

    private string GetGarreraErpBuild()
    {
        return _garrera5Registry.Value.Build;
    }

    private string GetGarreraErpServerName()
    {
        if (!String.IsNullOrWhiteSpace(_databaseConnectionOptions?.Value.GarreraDatabaseServerName))
        {
            return _databaseConnectionOptions?.Value.GarreraDatabaseServerName!;
        }

        return _garrera5Registry.Value.ServerName;
    }

    /// <summary>
    /// The arguments are read in order, so the first one that needs the registry creates the lazy
    /// instance.
    /// </summary>
    public void WriteToLog()
    {
        // Reading IsGarreraErpDBServerRunning here can throw where service enumeration is denied.
        _logger.LogInformation(
                    "GarreraErpInstallDirectory: '{GarreraErpInstallDirectory}', " +
                    "GarreraErpBuild: '{GarreraErpBuild}', " +
                    "IsStandAlone: '{IsStandAlone}', " +
                    "GarreraErpDatabasePath: '{GarreraErpDatabasePath}', " +
                    "GarreraErpServerName: '{GarreraErpServerName}', " +
                    "IsGarreraErpDBServerRunning: '{IsGarreraErpDBServerRunning}'",
                    GarreraErpInstallDirectory,
                    GarreraErpBuild,
                    IsStandaloneByRegistry,
                    GarreraErpDatabasePath,
                    GarreraErpServerName,
                    IsGarreraErpDBServerRunning
                );
    }
}
