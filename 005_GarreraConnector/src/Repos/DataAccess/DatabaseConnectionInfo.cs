/*
 * Builds SQL Anywhere connection strings for one admin code from values in the connector context
 * and options bound from configuration. CreateConnectionString chooses between a standalone
 * layout, which reaches a locally named server over shared memory, and a proxy layout, which names
 * server, database and file and picks TCP/IP or a local host from configuration. Server names and
 * the database path are read from the context on each access.
 */
using System;
using System.IO;
using Garrera.Connector.Common.Configuration;
using Garrera.Connector.Common.Constants;
using Garrera.Gateway.CloudIntegration.Domain;
using Microsoft.Extensions.Configuration;
using Sap.Data.SQLAnywhere;
using IContext = Garrera.Connector.Context.IContext;

namespace Garrera.Connector.Repos.DataAccess
{
    internal class DatabaseConnectionInfo
    {
        private readonly DatabaseConnectionOptions _databaseConnectionSettings;
        private readonly IContext _context;

        public DatabaseConnectionInfo(GarreraAdminCode garreraAdminCode, IConfiguration config, IContext context)
        {
            _databaseConnectionSettings = new DatabaseConnectionOptions();
            // Bound by property name into a fresh options object per instance; keys missing from
            // configuration leave the defaults, e.g. ShowDriver false and ProxyServiceName null.
            ConfigurationBinder.Bind(config, _databaseConnectionSettings);

            GarreraAdminCode = garreraAdminCode;
            _context = context;
        }

        private string BuildStartLine()
        {
            var garreraErpInstallDirectory = _context.GarreraErp.GarreraErpInstallDirectory;
            const string dbServerFileName = "DbSrv17.exe";
            var startLine = Path.Combine(garreraErpInstallDirectory, dbServerFileName);
            if (!_databaseConnectionSettings.ShowDriver)
            {
                startLine += " -qi";
            }

            startLine += " -n " + DatabaseServername;

            startLine += " -gd all";

            startLine += " -gk all";

            startLine += " -gp 8192";

            startLine += " -su \"@" + garreraErpInstallDirectory + "Utilpwd.cfg\"";

            int cacheSizePercent = 20;
            if (cacheSizePercent != 0)
            {
                startLine += " -c " + cacheSizePercent + "P";
            }

            if (_databaseConnectionSettings.DebugConnection)
            {
                startLine += " -z";
            }

            if (!string.IsNullOrWhiteSpace(_databaseConnectionSettings.ConsoleLogFile))
            {
                startLine += " -o " + _databaseConnectionSettings.ConsoleLogFile;
            }
            startLine += " -x NONE";

            return startLine;
        }

        /// <summary>
        /// DbSrv17 -n
        ///         {
        ///         @LOGO%REGISTRYKEYROOT%%KINGVERSION%_%COMPUTERNAME%
        ///         }
        /// </summary>
        private string CreateConnectionStringForStandAloneGarrera(string authenticationString, GarreraAdminCode garreraAdminCode)
        {
            // Unlike the proxy layout this uses a shared-memory comm link, sets no Host or
            // ConnectionLifetime, and derives the server name from registry values and the machine
            // name.
            var databaseServername = CreateStandaloneDbServerName();
            var builder = new SAConnectionStringBuilder
            {
                ConnectionName = Environment.MachineName + " ConnectorForStandalone",
                ServerName = databaseServername,
                Encryption = "Simple",
                CommLinks = "shmem",
                AppInfo = "GARRERAConnector",
                InitString = authenticationString,
                Language = "EN"
            };
            // Only the QSysteem code gets a database name; every other code opens by file through
            // DatabaseFile.
            if (garreraAdminCode == GARRERAErpConstants.Databases.QSysteem)
            {
                builder.DatabaseName = GARRERAErpConstants.Databases.QSysteem.Systemvalue; // Expliciet aanwezig, paar @LOGO systemen hebben problemen als niet explicit aanwezig .
            }
            else
            {
                builder.DatabaseFile = DatabaseFile;
            }
            return builder.ConnectionString;
        }

        private string CreateStandaloneDbServerName()
        {
            // Concatenates registry root, version, an underscore and the machine name.
            var rootToken = _context.GarreraErp.Garrera5Registry.RegistryKeyRoot;
            var garreraVersion = _context.GarreraErp.Garrera5Registry.GarreraVersion;
            var logo = rootToken + garreraVersion + "_" + Environment.MachineName;
            // Sybase onwaardige karakters eruit halen:
            string clean = "";
            // Every character outside ASCII letters, digits and underscore becomes an underscore,
            // keeping the length; e.g. root ROOT, version 5.2 and machine PC-01 give
            // ROOT5_2_PC_01.
            foreach (var c in logo)
            {
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_') clean += c; else clean += "_";
            }
            return clean;
        }

        public string CreateConnectionString(string authenticationString, GarreraAdminCode garreraAdminCode)
        {
            // The admin code parameter is used only in the standalone branch; the proxy branch
            // reads the GarreraAdminCode property, which the factory sets to the same value.
            if (_context.Connector.IsRunByGarreraErpStandalone)
            {
                return CreateConnectionStringForStandAloneGarrera(authenticationString, garreraAdminCode);
            }

            var builder = new SAConnectionStringBuilder
            {
                DatabaseName = GarreraAdminCode.Systemvalue,
                Encryption = "Simple",
                ConnectionName = Environment.MachineName + " Proxy",
                AppInfo = "GARRERA Software (" + (_databaseConnectionSettings.ProxyServiceName ?? "Proxy") + ")",
                InitString = authenticationString,
                ServerName = DatabaseServername,
                DatabaseFile = DatabaseFile,
                CommLinks = CommLinks,
                Host = Host,
                ConnectionLifetime = 5
            };

            return builder.ConnectionString;
        }

        public GarreraAdminCode GarreraAdminCode { get; }

        /// <summary>
        /// Comes from the context, not from the GarreraDatabaseServerName option, which only steers
        /// CommLinks and Host.
        /// </summary>
        private string DatabaseServername => _context.GarreraErp.GarreraErpServerName;

        private string? DatabaseFile
        {
            get
            {
                var garreraErpDatabasePath = _context.GarreraErp.GarreraErpDatabasePath;
                if (!string.IsNullOrWhiteSpace(garreraErpDatabasePath))
                {
                    // Example: path D:\Data and Systemvalue ADM01 give D:\Data\ADM01.db; a blank
                    // path yields null.
                    return Path.Combine(garreraErpDatabasePath, GarreraAdminCode.Systemvalue + ".db");
                }

                return null;

            }
        }

        /// <summary>
        /// Because GarreraCommLinks is always null, this yields "tcpip" when a server name is
        /// configured and an empty value when none is.
        /// </summary>
        private string CommLinks
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_databaseConnectionSettings.GarreraDatabaseServerName))
                {
                    if (!string.IsNullOrWhiteSpace(_databaseConnectionSettings.GarreraCommLinks))
                    {
                        return _databaseConnectionSettings.GarreraCommLinks!;
                    }

                    return "tcpip";
                }
                return "";
            }
        }

        private string? Host
        {
            get
            {
                // Paired with CommLinks: without a configured server name the result is Host
                // localhost with an empty CommLinks, and with one it is Host null with tcpip.
                if (string.IsNullOrWhiteSpace(_databaseConnectionSettings.GarreraDatabaseServerName))
                {
                    return "localhost";
                }

                return null;
            }
        }

    }
}
