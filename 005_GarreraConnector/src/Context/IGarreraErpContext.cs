/*
 * Exposes facts about the installed ERP: install, database and application data paths, build,
 * server name, whether the database server runs, standalone mode, the raw registry values and a
 * Garrera5Registry, plus a method to log them.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Garrera.Connector.Context
{
    internal interface IGarreraErpContext
    {
        string GarreraErpInstallDirectory { get; }
        string GarreraErpBuild { get; }
        bool IsStandaloneByRegistry { get; }
        string GarreraErpDatabasePath { get; }
        string GarreraErpApplicationDataPath { get; }
        string GarreraErpServerName { get; }
        bool IsGarreraErpDBServerRunning { get; }
        IDictionary<string, string> AllGarreraErpRegistryKeys { get; }

        void WriteToLog();
        Garrera5Registry Garrera5Registry { get; }
    }
}
