/*
 * Builds the SQL Anywhere connection string for one administration code from bound configuration
 * settings and from values on Bootstrap.Instance. The constructor binds a fresh
 * DatabaseConnectionSettings from the configuration. CreateConnectionString then chooses one of
 * two forms. The stand-alone form carries a server start line and uses shared memory. The
 * networked form's links and host depend on whether a database server name is configured.
 */
using System;
using System.IO;
using Garrera.Gateway.CloudIntegration.Domain;
using Microsoft.Extensions.Configuration;
using Sap.Data.SQLAnywhere;

namespace Garrera.Proxy.Service.Repos.DataAccess
{
    /// <summary>
    /// Bound from configuration by property name. GarreraCommLinks is always null, so CommLinks falls
    /// back to "tcpip" whenever a server name is set.
    /// </summary>
    class DatabaseConnectionSettings
    {
        public string GarreraDatabaseServerName { get; set; }
        public string GarreraDatabasePath { get; set; }
        public string GarreraCommLinks => null;
        public string ProxyServiceName { get; set; }
        public string ConsoleLogFile { get; set; }
        public bool ShowDriver { get; set; }
        public bool DebugConnection { get; set; }
        public string GarreraInstallDirectory { get; set; }

        public (bool Valid, string ErrorMessage) IsValid()
        {
            return (true, string.Empty);
        }
    }

    class DatabaseConnectionInfo
    {
        private readonly DatabaseConnectionSettings _databaseConnectionSettings;

        public DatabaseConnectionInfo(GarreraAdminCode garreraAdminCode, IConfiguration config)
        {
            _databaseConnectionSettings = new DatabaseConnectionSettings();
            // Bind sets properties by matching name. Settings missing from the configuration keep
            // their defaults: null strings and false flags.
            config.Bind(_databaseConnectionSettings);
            GarreraAdminCode = garreraAdminCode;
        }
        
                
        private string GetOdbcDriverPath()
        {                        
            return Path.GetDirectoryName(Bootstrap.Instance.Registry.FindOdbcRegistryRoot());
        }

        private string BuildStartLine()
        {            
            var installDirectory = Bootstrap.Instance.GarreraInstallDirectory;
            var executable = "DbSrv17.exe";

            var result = Path.Combine(installDirectory, executable);
            if (_databaseConnectionSettings.ShowDriver == false)
            {
                result += " -qi";
            }
            result += " -n " + DatabaseServername;
            result += " -gd all";
            result += " -gk all";
            result += " -gp 8192";
            // The install directory is joined to the file name by plain concatenation, so it needs
            // a trailing separator to form a path, as in the example above.
            result += " -su \"@"+installDirectory + "Utilpwd.cfg\"";
            // 10 * 2 gives 20, so the value written is 20P.
            var cachePercentage = 10 * 2;
            if (cachePercentage != 0)
            {
                result += " -c " + cachePercentage + "P";
            }
            if (_databaseConnectionSettings.DebugConnection)
            {
                result += " -z";
            }
            if (!string.IsNullOrWhiteSpace(_databaseConnectionSettings.ConsoleLogFile))
            {
                result += " -o " + _databaseConnectionSettings.ConsoleLogFile;
            }
            result += " -x NONE";
            return result;
        }

        private string CreateConnectionStringForStandAloneGarrera(string authenticationString)
        {
            // Stand-alone connections always use shared memory and pass the start line and log
            // file. They set no Host and no connection lifetime.
            var connectionStringBuilder = new SAConnectionStringBuilder
            {
                StartLine = BuildStartLine(),
                LogFile = _databaseConnectionSettings.ConsoleLogFile,
                DatabaseName = GarreraAdminCode.Systemvalue,
                Language = "EN",
                Encryption = "Simple",
                InitString = authenticationString,
                
                ServerName = DatabaseServername,
                DatabaseFile = DatabaseFile,
                CommLinks = "shmem"
            };
            return connectionStringBuilder.ConnectionString;
        }

        /// <summary>
        /// ServerName comes from Bootstrap, while CommLinks and Host depend on
        /// GarreraDatabaseServerName from configuration. With it set, CommLinks is tcpip and Host
        /// is null. Without it, CommLinks is empty and Host is localhost.
        /// </summary>
        public string CreateConnectionString(string authenticationString)
        {
            if (Bootstrap.Instance.IsStandAlone)
            {
                return CreateConnectionStringForStandAloneGarrera(authenticationString);
            }
            var connectionStringBuilder = new SAConnectionStringBuilder
            {
                DatabaseName = GarreraAdminCode.Systemvalue,
                Encryption = "Simple",
                ConnectionName = Environment.MachineName + " Proxy",
                AppInfo = "Northwind Software (" + (_databaseConnectionSettings.ProxyServiceName ?? "Proxy") + ")",
                InitString = authenticationString,
                ServerName = DatabaseServername,
                DatabaseFile = DatabaseFile,
                CommLinks = CommLinks,
                Host = Host,
                ConnectionLifetime = 5,
            };
            return connectionStringBuilder.ConnectionString;
        }

        public GarreraAdminCode GarreraAdminCode { get; }

        private string DatabaseServername => Bootstrap.Instance.GarreraServerName;
        
        /// <summary>
        /// Null when no database path is set. Otherwise it is the path plus the admin code's
        /// Systemvalue and ".db"; for example, D:\data and ABC give D:\data\ABC.db.
        /// </summary>
        private string DatabaseFile
        {
            get
            {
                var databasePath = Bootstrap.Instance.GarreraDatabasePath;
                return string.IsNullOrWhiteSpace(databasePath)
                    ? null
                    : Path.Combine(databasePath, GarreraAdminCode.Systemvalue + ".db");
            }
        }
        
        private string CommLinks
        {
            get
            {
                if (string.IsNullOrWhiteSpace(_databaseConnectionSettings.GarreraDatabaseServerName))
                {
                    return "";
                }

                if (!string.IsNullOrWhiteSpace(_databaseConnectionSettings.GarreraCommLinks))
                {
                    return _databaseConnectionSettings.GarreraCommLinks;
                }

                return "tcpip";
            }
        }

        private string Host => string.IsNullOrWhiteSpace(_databaseConnectionSettings.GarreraDatabaseServerName)
            ? "localhost"
            : null;
    }
}
