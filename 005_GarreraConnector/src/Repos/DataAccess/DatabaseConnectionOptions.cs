using System;

namespace Garrera.Connector.Repos.DataAccess;

/// <summary>
/// Bound from configuration by property name; GarreraCommLinks is computed and always null, so binding
/// never sets it.
/// </summary>
internal class DatabaseConnectionOptions
{
    public string? GarreraDatabaseServerName { get; set; }
    public string? GarreraDatabasePath { get; set; }
    public string? GarreraCommLinks => null;
    public string? ProxyServiceName { get; set; }
    public string? ConsoleLogFile { get; set; }
    public bool ShowDriver { get; set; }
    public bool DebugConnection { get; set; }
    public string? GarreraInstallDirectory { get; set; }

    /// <summary>
    /// Always reports valid.
    /// </summary>
    public (bool valid, string msg) IsValid()
    {
        return (true, String.Empty);
    }
}
