/*
 * Opens SQL Anywhere connections for the proxy and clears the provider's connection pools once no
 * counted connection has remained for a set time. SetAccesscode and SetAuthenticationString store
 * the decrypted credentials, the pool timeout and the init string that the Get methods use later,
 * so they need to run first. Each Get method builds a connection string through
 * DatabaseConnectionInfo, opens the connection, reports its duration and wraps it in a
 * WatchedConnection, passing in this factory as its usage counter. Increment and Decrement keep a
 * locked count and arm or cancel a one-shot timer that calls ClearAllConnectionPools.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Domain;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Proxy.Service.Repos.Security;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Sap.Data.SQLAnywhere;


namespace Garrera.Proxy.Service.Repos.DataAccess
{
    class ConnectionFactoryFromBocas : IAsaConnectionFactory, IUsageCounter
    {
        private readonly IProxyMonitor _monitor;
        private readonly IConfiguration _config;
        /// <summary>
        /// Milliseconds to wait before clearing pools after the count reaches zero. The 3600000 ms
        /// here is one hour, used until SetAccesscode replaces it.
        /// </summary>
        private int _clearPoolTimeout = 3600000;

        public ConnectionFactoryFromBocas(IProxyMonitor monitor, IConfiguration config)
        {
            _monitor = monitor;
            _config = config;

            // Created with an infinite due time and period, so the timer does nothing until
            // Decrement arms it.
            _killPoolTimer = new Timer(TimerProc);
        }

        public void SetAccesscode(SetAccess message)
        {
            // Each password arrives Base64-encoded and encrypted, and Credential decodes it and
            // then decrypts it into a SecureString. A malformed Base64 value throws
            // FormatException partway through, leaving the earlier credentials already replaced
            // and the later ones unchanged.
            _systeemDbaCredential = Credential(message.SysteemDba, Convert.FromBase64String(message.SysteemDbaPwd));
            _systeemUserCredential = Credential(message.SysteemUser, Convert.FromBase64String(message.SysteemUserPwd));
            _adminDbaCredential = Credential(message.AdminDba, Convert.FromBase64String(message.AdminDbaPwd));
            _adminUserCredential = Credential(message.AdminUser, Convert.FromBase64String(message.AdminUserPwd));
            _adminWebServiceUserCredential = Credential(message.AdminWebServiceUser, Convert.FromBase64String(message.AdminWebServiceUserPwd));

            // The new timeout takes effect only the next time Decrement arms the timer. A timer
            // that is already counting down keeps its due time.
            _clearPoolTimeout = message.ClearPoolTimeout;
            _monitor.Verbose($"Set ClearPoolTimeout at {_clearPoolTimeout}ms");
        }

        public void SetAuthenticationString(string authenticationString)
        {            
            var encryptedBytes = Convert.FromBase64String(authenticationString);
            // The decrypted string becomes the InitString of every connection string built after
            // this call.
            _authenticationString = CryptoServiceGarrera.Decrypt(encryptedBytes);
        }

        private void TimerProc(object state)
        {
            // The state object is the Timer object.
            _monitor.Verbose($"ClearAllConnectionPools {_clearPoolTimeout}ms");
            ClearAllConnectionPools();
        }

        /// <summary>
        /// Runs under the same lock as Increment. When the count reaches zero, Change(timeout, 0)
        /// fires the callback once after the timeout; a period of zero means it does not repeat.
        /// </summary>
        public void Decrement()
        {
            lock (_lockje)
            {
                _connectionCount--;
                if (_connectionCount == 0)
                {
                    //Clear all pools in xx ms
                    _killPoolTimer.Change(_clearPoolTimeout, 0);
                }
            }
        }

        public void Increment()
        {
            lock (_lockje)
            {
                _connectionCount++;
                // Any pending pool clear is cancelled as soon as a connection is counted again.
                // Pools are therefore cleared only after a full timeout with zero connections.
                _killPoolTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Unlike the other Get methods, this one logs open failures and returns null, so callers
        /// must check for null. A bad Base64 accesscode still throws, because the decode runs
        /// outside the try.
        /// </summary>
        public WatchedConnection GetQSysteemConnectionForGarreraInfo(string userid, string accesscode)
        {
            var encryptedBytes = Convert.FromBase64String(accesscode);
            var credential = Credential(userid, encryptedBytes);
            WatchedConnection con = null;
            try
            {
                con = CreateOpenConnection(credential: credential, garreraAdminCode: new GarreraAdminCode("qsysteem"));
            }
            catch (Exception e)
            {
                _monitor.ExceptionThrown(e, "Error during opening connection to QSysteem");
            }
            return con;
        }

        /// <summary>
        /// Open failures propagate here as the exceptions that CreateOpenConnection maps them to.
        /// </summary>
        public WatchedConnection GetAdminConnectionForGarreraInfo(string userid, string accesscode, string adminCode)
        {
            var encryptedBytes = Convert.FromBase64String(accesscode);
            var credential = Credential(userid, encryptedBytes);
            return CreateOpenConnection(credential: credential, garreraAdminCode: new GarreraAdminCode(adminCode));
        }

        /// <summary>
        /// Uses whatever credential SetAccesscode stored at the time of the call.
        /// </summary>
        public WatchedConnection GetConnectionSysteemDba()
        {
            return CreateOpenConnection(_systeemDbaCredential, new GarreraAdminCode("QSysteem"));
        }

        public WatchedConnection GetConnectionSysteemUser()
        {
            return CreateOpenConnection(_systeemUserCredential, new GarreraAdminCode("QSysteem"));
        }

        public WatchedConnection GetConnectionAdminDba(string garreraAdminCode)
        {
            return CreateOpenConnection(_adminDbaCredential, new GarreraAdminCode(garreraAdminCode));
        }

        public WatchedConnection GetConnectionAdminUser(string garreraAdminCode)
        {
            return CreateOpenConnection(_adminUserCredential, new GarreraAdminCode(garreraAdminCode));
        }

        public WatchedConnection GetConnectionAdminWebServiceUser(string garreraAdminCode)
        {
            return CreateOpenConnection(_adminWebServiceUserCredential, new GarreraAdminCode(garreraAdminCode));
        }

        public void ClearAllConnectionPools()
        {
            SAConnection.ClearAllPools();
        }

        /// <summary>
        /// Increment runs only after Open succeeds, so a failed open leaves the count unchanged. A
        /// new DatabaseConnectionInfo is built on every call, so configuration is bound afresh each
        /// time.
        /// </summary>
        private WatchedConnection CreateOpenConnection(SACredential credential, GarreraAdminCode garreraAdminCode)
        {
            var connectionInfo = new DatabaseConnectionInfo(garreraAdminCode, _config);
            try
            {
                var connectionString = connectionInfo.CreateConnectionString(_authenticationString);
                var stopwatch = Stopwatch.StartNew();
                var con = new SAConnection(connectionString, credential);
                con.Open();
                stopwatch.Stop();
                // The duration in milliseconds covers only SAConnection construction and Open, not
                // building the connection string.
                _monitor.PerformanceCounter("OpenConnection", new Dictionary<string, double>() {
                        ["duration"] = stopwatch.ElapsedMilliseconds
                    }, new Dictionary<string, string>()
                {
                    ["admincode"] = garreraAdminCode.Systemvalue,
                    ["UserId"] = credential.UserId
                });
                var watchedConnection = new WatchedConnection(con, this);
                Increment();
                return watchedConnection;
            }
            catch (SAException ex)
            {
                // Exceptions other than SAException pass through unchanged. Invalid logon and
                // database not found both become GarreraDatabaseServerInvalidLoginException
                // carrying the native error. Engine not running and every other code become a
                // SybaseException with a Dutch message and copied errors.
                switch (ex.NativeError)
                {
                    case (int)SqlAnywhereError.SQLE_INVALID_LOGON:
                        throw new GarreraDatabaseServerInvalidLoginException(ex.Message, ex, ex.NativeError);
                    case (int)SqlAnywhereError.SQLE_ENGINE_NOT_RUNNING:
                        throw ex.Wrap("Garrera database-server niet gevonden of niet actief");
                    case (int)SqlAnywhereError.SQLE_DATABASE_NOT_FOUND:
                        throw new GarreraDatabaseServerInvalidLoginException(ex.Message, ex, ex.NativeError);
                    default:
                        // The message names the system database when the admin code equals
                        // QSysteem, and the administration otherwise.
                        var errorMessage = connectionInfo.GarreraAdminCode == new GarreraAdminCode("QSysteem")
                            ? $"Aanmaken databaseconnectie met systeem database '{connectionInfo.GarreraAdminCode.Systemvalue}' is mislukt: controleer of QSysteem actief is."
                            : $"Aanmaken databaseconnectie met administratie '{connectionInfo.GarreraAdminCode.Systemvalue}' is mislukt: controleer of de administratie actief is.";
                        throw ex.Wrap(errorMessage);
                }
            }
        }

        private static SACredential Credential(string userid, byte[] encryptedPassword)
        {
            var password = CryptoServiceGarrera.DecryptToSecureString(encryptedPassword);
            return new SACredential(userid, password);
        }
        
        private readonly object _lockje = new object();
        private string _authenticationString;
        private SACredential _systeemDbaCredential;
        private SACredential _systeemUserCredential;
        private SACredential _adminDbaCredential;
        private SACredential _adminUserCredential;
        private SACredential _adminWebServiceUserCredential;
        private int _connectionCount;
        private readonly System.Threading.Timer _killPoolTimer;
    }

    public static class SaExceptionHelper
    {
        /// <summary>
        /// The new exception carries the given message plus a copy of Message, NativeError,
        /// SqlState and Source for each error of the SAException, in the same order.
        /// </summary>
        public static SybaseException Wrap(this SAException saException, string message)
        {
            var sybaseException = new SybaseException(message);
            foreach (SAError error in saException.Errors)
            {
                var sybaseError = new SybaseException.SaError()
                {
                    Message = error.Message,
                    NativeError = error.NativeError,
                    SqlState = error.SqlState,
                    Source = error.Source
                };
                sybaseException.Errors.Add(sybaseError);
            }
            return sybaseException;
        }
    }
}
