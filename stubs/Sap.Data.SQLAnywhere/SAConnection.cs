// Stand-in for the SQL Anywhere ADO.NET provider (Sap.Data.SQLAnywhere), handing the work to MariaDB through
// MySqlConnector. Connection, credential, connection-string builder and transaction.
using System;
using System.Data;
using System.Data.Common;
using System.Runtime.InteropServices;
using System.Security;
using MySqlConnector;

namespace Sap.Data.SQLAnywhere
{
    public sealed class SAConnection : IDisposable
    {
        private readonly string _connectionString;
        private readonly SACredential _credential;
        private MySqlConnection _inner;

        public SAConnection(string connectionString, SACredential credential)
        {
            _connectionString = connectionString ?? "";
            _credential = credential ?? throw new ArgumentNullException(nameof(credential));
            Database = DatabaseOf(Parse(_connectionString));
        }

        /// <summary>DatabaseName (DBN), else the file name of DatabaseFile (DBF) without its extension.</summary>
        public string Database { get; }

        internal MySqlConnection Inner => _inner ?? throw new InvalidOperationException("The connection is not open.");

        public void Open()
        {
            var inner = new MySqlConnection(MariaDbConnectionString());
            try
            {
                inner.Open();
            }
            catch (MySqlException e)
            {
                inner.Dispose();
                throw SAException.From(e);
            }
            _inner = inner;
        }

        public SATransaction BeginTransaction(SAIsolationLevel isolationLevel)
        {
            try
            {
                return new SATransaction(Inner.BeginTransaction((IsolationLevel)isolationLevel));
            }
            catch (MySqlException e)
            {
                throw SAException.From(e);
            }
        }

        public static void ClearAllPools() => MySqlConnection.ClearAllPools();

        public void Dispose()
        {
            _inner?.Dispose();
            _inner = null;
        }

        private static DbConnectionStringBuilder Parse(string s) => new DbConnectionStringBuilder { ConnectionString = s };

        private static string Get(DbConnectionStringBuilder b, params string[] keys)
        {
            foreach (var k in keys)
                if (b.TryGetValue(k, out var v) && !string.IsNullOrWhiteSpace(v?.ToString())) return v.ToString().Trim();
            return null;
        }

        private static string DatabaseOf(DbConnectionStringBuilder b)
        {
            string name = Get(b, "DatabaseName", "DBN");
            if (name != null) return name;
            string file = Get(b, "DatabaseFile", "DBF");
            if (file == null) return null;
            file = file.Substring(file.LastIndexOfAny(new[] { '/', '\\' }) + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        /// <summary>Host (if set), else host= inside CommLinks, else ServerName (ENG) gives host[:port].</summary>
        private string MariaDbConnectionString()
        {
            var sa = Parse(_connectionString);
            string server = Get(sa, "Host") ?? LinkHost(Get(sa, "CommLinks", "LINKS")) ?? Get(sa, "ServerName", "ENG", "EngineName") ?? "localhost";
            server = server.Split(',')[0].Trim();
            uint port = 3306;
            int colon = server.LastIndexOf(':');
            if (colon > 0 && uint.TryParse(server.Substring(colon + 1), out var p))
            {
                port = p;
                server = server.Substring(0, colon);
            }
            if (server.Equals("localhost", StringComparison.OrdinalIgnoreCase)) server = "127.0.0.1";

            var b = new MySqlConnectionStringBuilder
            {
                Server = server,
                Port = port,
                Database = Database ?? "",
                UserID = _credential.UserId,
                Password = _credential.PlainPassword(),
                AllowUserVariables = true,
                TreatTinyAsBoolean = false,
                GuidFormat = MySqlGuidFormat.None,
                ConvertZeroDateTime = true,
                IgnoreCommandTransaction = true,
                SslMode = MySqlSslMode.None,
                ConnectionTimeout = 10
            };
            if (int.TryParse(Get(sa, "ConnectionLifetime"), out var life) && life > 0) b.ConnectionLifeTime = (uint)life;
            return b.ConnectionString;
        }

        private static string LinkHost(string links)
        {
            if (links == null) return null;
            int h = links.IndexOf("host=", StringComparison.OrdinalIgnoreCase);
            if (h < 0) return null;
            string host = links.Substring(h + 5).Split(';', ')', ',')[0].Trim();
            int p = links.IndexOf("port=", StringComparison.OrdinalIgnoreCase);
            return p < 0 || host.Contains(':') ? host : host + ":" + links.Substring(p + 5).Split(';', ')', ',')[0].Trim();
        }
    }

    public sealed class SACredential
    {
        private readonly SecureString _password;

        public SACredential(string userId, SecureString password)
        {
            UserId = userId;
            _password = password;
        }

        public string UserId { get; }

        internal string PlainPassword()
        {
            if (_password == null) return "";
            IntPtr p = Marshal.SecureStringToGlobalAllocUnicode(_password);
            try { return Marshal.PtrToStringUni(p); }
            finally { Marshal.ZeroFreeGlobalAllocUnicode(p); }
        }
    }

    /// <summary>Keys as SQL Anywhere names them; setting null removes a key. Read back by SAConnection.</summary>
    public sealed class SAConnectionStringBuilder : DbConnectionStringBuilder
    {
        private string Get(string key) => TryGetValue(key, out var v) ? v?.ToString() ?? "" : "";

        public string AppInfo { get => Get("AppInfo"); set => this["AppInfo"] = value; }
        public string CommLinks { get => Get("CommLinks"); set => this["CommLinks"] = value; }
        public int ConnectionLifetime { get => int.TryParse(Get("ConnectionLifetime"), out var n) ? n : 0; set => this["ConnectionLifetime"] = value; }
        public string ConnectionName { get => Get("ConnectionName"); set => this["ConnectionName"] = value; }
        public string DatabaseFile { get => Get("DatabaseFile"); set => this["DatabaseFile"] = value; }
        public string DatabaseName { get => Get("DatabaseName"); set => this["DatabaseName"] = value; }
        public string Encryption { get => Get("Encryption"); set => this["Encryption"] = value; }
        public string Host { get => Get("Host"); set => this["Host"] = value; }
        public string InitString { get => Get("InitString"); set => this["InitString"] = value; }
        public string Language { get => Get("Language"); set => this["Language"] = value; }
        public string ServerName { get => Get("ServerName"); set => this["ServerName"] = value; }
    }

    /// <summary>
    /// Only these four levels exist in this stub, each equal to the System.Data value so that
    /// BeginTransaction can cast it across. The real SAIsolationLevel also has snapshot levels.
    /// </summary>
    public enum SAIsolationLevel
    {
        ReadUncommitted = IsolationLevel.ReadUncommitted,
        ReadCommitted = IsolationLevel.ReadCommitted,
        RepeatableRead = IsolationLevel.RepeatableRead,
        Serializable = IsolationLevel.Serializable
    }

    public sealed class SATransaction : IDisposable
    {
        private readonly MySqlTransaction _inner;

        internal SATransaction(MySqlTransaction inner) => _inner = inner;

        public void Commit()
        {
            try { _inner.Commit(); }
            catch (MySqlException e) { throw SAException.From(e); }
        }

        public void Rollback()
        {
            try { _inner.Rollback(); }
            catch (MySqlException e) { throw SAException.From(e); }
        }

        public void Dispose() => _inner.Dispose();
    }
}
