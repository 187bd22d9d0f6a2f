/*
 * Creates open SQL Anywhere connections for the QSysteem database and for administrations, using
 * credentials and an init string delivered encrypted through SetAccesscode and
 * SetAuthenticationString, which must run before the Get methods that rely on them.
 * CreateOpenConnection builds the connection string through DatabaseConnectionInfo, opens the
 * connection, reports the open time to the monitor and wraps it in a WatchedConnection that
 * receives this factory as its usage counter. Increment and Decrement count such connections; when
 * the count reaches zero a one-shot timer clears all connection pools after the configured
 * timeout, and a new connection cancels it. Open failures become connector exception types.
 */
using Garrera.Connector.Common.Constants;
using Garrera.Connector.Common.Configuration;
using Garrera.Connector.Repos.Security;
using Garrera.Gateway.CloudContracts;
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Microsoft.Extensions.Configuration;
using Sap.Data.SQLAnywhere;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Security;
using System.Security.Principal;
using System.Threading;
using IContext = Garrera.Connector.Context.IContext;

namespace Garrera.Connector.Repos.DataAccess
{
    /// <summary>
    /// Dient als factory voor het aanmaken van een database-connectie en für die Decrement() und Increment()
    /// aufgerufen wird ,wenn die Verbindung geschlossen und entsorgt wird.
    /// </summary>
    internal class ConnectionFactoryFromBocas : IAsaConnectionFactory, IUsageCounter
    {
        private readonly IProxyMonitor _monitor;
        private readonly IConfiguration _config;
        private readonly IContext _context;
        /// <summary>
        /// Guards _connectionCount and the timer together, so the count and the armed or disarmed
        /// state of the timer change as one step.
        /// </summary>
        private readonly object _lockje = new object();
        private string _authenticationString;
        private SACredential _systeemDbaCredential;
        private SACredential _systeemUserCredential;
        private SACredential _adminDbaCredential;
        private SACredential _adminUserCredential;
        private SACredential _adminWebServiceUserCredential;
        /// <summary>
        /// Connections handed out and not yet released; Increment and Decrement are its only
        /// writers.
        /// </summary>
        private int _connectionCount;
        private readonly Timer _killPoolTimer;
        private TimeSpan _clearPoolTimeout;

        public ConnectionFactoryFromBocas(IProxyMonitor monitor, IConfiguration config, IContext context)
        {
            _monitor = monitor;
            _config = config;
            _context = context;
            // This constructor leaves the timer disarmed, with infinite due time and period, until
            // Decrement arms it.
            _killPoolTimer = new Timer(TimerProc);
        }

        public void SetAccesscode(SetAccess message)
        {
            // Each password arrives as Base64 of encrypted bytes; a malformed value throws
            // FormatException, and the fields assigned before it stay replaced.
            _systeemDbaCredential = Credential(message.SysteemDba, Convert.FromBase64String(message.SysteemDbaPwd));
            _systeemUserCredential = Credential(message.SysteemUser, Convert.FromBase64String(message.SysteemUserPwd));
            _adminDbaCredential = Credential(message.AdminDba, Convert.FromBase64String(message.AdminDbaPwd));
            _adminUserCredential = Credential(message.AdminUser, Convert.FromBase64String(message.AdminUserPwd));
            _adminWebServiceUserCredential = Credential(message.AdminWebServiceUser,
                                                        Convert.FromBase64String(message.AdminWebServiceUserPwd));

            // Read by Decrement when arming the pool clear; until this runs it is TimeSpan.Zero,
            // so releasing the last connection would clear the pools at once.
            _clearPoolTimeout = message.ClearPoolTimeoutTimeSpan;
            _monitor.Verbose($"Set ClearPoolTimeout at {_clearPoolTimeout}ms");
        }

        public void SetAuthenticationString(string authenticationString)
        {
            byte[] encrypted = Convert.FromBase64String(authenticationString);
            // Stored as returned by CryptoServiceGarrera.Decrypt and used as the init string of
            // every connection built afterwards.
            _authenticationString = CryptoServiceGarrera.Decrypt(encrypted);
        }

        private void TimerProc(object state)
        {
            _monitor.Verbose($"ClearAllConnectionPools {_clearPoolTimeout}ms");
            ClearAllConnectionPools();
        }

        public void Decrement()
        {
            lock (_lockje)
            {
                _connectionCount--;
                // Only the step to zero arms the timer, and a period of zero makes it fire once.
                // Example: with two open connections, releasing both arms it for
                // _clearPoolTimeout; an Increment before it fires disarms it again.
                if (_connectionCount == 0)
                {
                    _killPoolTimer.Change(_clearPoolTimeout, TimeSpan.Zero);
                }
            }
        }

        public void Increment()
        {
            lock (_lockje)
            {
                _connectionCount++;
                _killPoolTimer.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }

        public WatchedConnection GetQSysteemConnectionForGarreraInfo(string userid, string accesscode)
        {
            // The caller supplies its own user id and Base64 encrypted password instead of the
            // stored credentials; decryption happens in Credential.
            byte[] encrypted = Convert.FromBase64String(accesscode);
            var credential = Credential(userid, encrypted);
            return CreateOpenConnection(credential, GARRERAErpConstants.Databases.QSysteem);
        }

        public WatchedConnection GetAdminConnectionForGarreraInfo(string userid, string accesscode, string adminCode)
        {
            byte[] encrypted = Convert.FromBase64String(accesscode);
            var credential = Credential(userid, encrypted);
            return CreateOpenConnection(credential, new Gateway.CloudIntegration.Domain.GarreraAdminCode(adminCode));
        }

        /// <summary>
        /// These use the credentials stored by SetAccesscode; the systeem variants target QSysteem,
        /// the admin variants the administration named by the code.
        /// </summary>
        public WatchedConnection GetConnectionSysteemDba()
        {
            return CreateOpenConnection(_systeemDbaCredential, GARRERAErpConstants.Databases.QSysteem);
        }

        public WatchedConnection GetConnectionSysteemUser()
        {
            return CreateOpenConnection(_systeemUserCredential, GARRERAErpConstants.Databases.QSysteem);
        }

        public WatchedConnection GetConnectionAdminDba(string garreraAdminCode)
        {
            return CreateOpenConnection(_adminDbaCredential, new Gateway.CloudIntegration.Domain.GarreraAdminCode(garreraAdminCode));
        }

        public WatchedConnection GetConnectionAdminUser(string garreraAdminCode)
        {
            return CreateOpenConnection(_adminUserCredential, new Gateway.CloudIntegration.Domain.GarreraAdminCode(garreraAdminCode));
        }

        public WatchedConnection GetConnectionAdminWebServiceUser(string garreraAdminCode)
        {
            return CreateOpenConnection(_adminWebServiceUserCredential, new Gateway.CloudIntegration.Domain.GarreraAdminCode(garreraAdminCode));
        }

        public void ClearAllConnectionPools()
        {
            try
            {
                // Clears every SQL Anywhere pool in the process, not only those of this factory.
                // Only NullReferenceException is caught and reported; any other exception
                // propagates.
                SAConnection.ClearAllPools();
            }
            catch (NullReferenceException ex)
            {
                _monitor.ExceptionThrown(ex, "Error occured during ClearAllConnectionPools");
            }
        }

        private WatchedConnection CreateOpenConnection(SACredential credential, Gateway.CloudIntegration.Domain.GarreraAdminCode garreraAdminCode)
        {
            // A new DatabaseConnectionInfo per call reads the connection options from
            // configuration again for each connection.
            var databaseConnectionInfo = new DatabaseConnectionInfo(garreraAdminCode, _config, _context);
            SAConnection connection = null;
            try
            {
                string connectionString = databaseConnectionInfo.CreateConnectionString(_authenticationString, garreraAdminCode);
                // Timing covers constructing and opening the connection, not building the string;
                // the duration goes out in whole milliseconds as the OpenConnection counter, which
                // reaches only monitors with LogPerformanceCounter.
                var stopwatch = Stopwatch.StartNew();
                connection = new SAConnection(connectionString, credential);
                connection.Open();
                stopwatch.Stop();
                _monitor.PerformanceCounter("OpenConnection",
                                            new Dictionary<string, double>
                                            {
                                                ["duration"] = stopwatch.ElapsedMilliseconds
                                            },
                                            new Dictionary<string, string>
                                            {
                                                ["admincode"] = garreraAdminCode.Systemvalue,
                                                ["UserId"] = credential.UserId
                                            });
                var watchedConnection = new WatchedConnection(connection, this);
                // Counted only after the open succeeded and the wrapper exists, so a failed open
                // never changes the count.
                Increment();
                return watchedConnection;
            }

            catch (SAException ex)
            {
                // The connection that failed to open is not returned, so it is disposed here.
                connection?.Dispose();
                // Native codes -103 and -83 both become an invalid-login exception, -102 a
                // too-many-connections exception, and -100 a wrapped exception with a fixed
                // message; any other code falls through.
                switch (ex.NativeError)
                {
                    case -103:
                        throw new GarreraDatabaseServerInvalidLoginException(ex.Message, ex, ex.NativeError);
                    case -100:
                        throw ex.Wrap("Garrera database-server niet gevonden of niet actief");
                    case -102:
                        throw new GarreraDatabaseServerTooManyConnectionsException(ex.Message, ex, ex.NativeError);
                    case -83:
                        throw new GarreraDatabaseServerInvalidLoginException(ex.Message, ex, ex.NativeError);
                }

                // The message depends on whether the admin code equals QSysteem and includes the
                // admin code's Systemvalue.
                string message = databaseConnectionInfo.GarreraAdminCode == GARRERAErpConstants.Databases.QSysteem
                    ? $"Aanmaken databaseconnectie met systeem database '{databaseConnectionInfo.GarreraAdminCode.Systemvalue}' is mislukt: controleer of QSysteem actief is."
                    : $"Aanmaken databaseconnectie met administratie '{databaseConnectionInfo.GarreraAdminCode.Systemvalue}' is mislukt: controleer of de administratie actief is.";
                throw ex.Wrap(message);
            }
        }

        private static SACredential Credential(string userid, byte[] encryptedPassword)
        {
            var decryptedPassword = CryptoServiceGarrera.DecryptToSecureString(encryptedPassword);
            return new SACredential(userid, decryptedPassword);
        }
    }

    public static class SaExceptionHelper
    {
        /// <summary>
        /// Builds a SybaseException with the given message and a copy of each SAError's message,
        /// native code, SQL state and source. The SAException itself is not attached; with no
        /// errors the list stays empty.
        /// </summary>
        public static SybaseException Wrap(this SAException saException, string message)
        {
            var sybaseException = new SybaseException(message);
            foreach (SAError exceptionError in saException.Errors)
            {
                var error = new SybaseException.SaError()
                {
                    Message = exceptionError.Message,
                    NativeError = exceptionError.NativeError,
                    SqlState = exceptionError.SqlState,
                    Source = exceptionError.Source
                };
                sybaseException.Errors.Add(error);
            }

            return sybaseException;
        }
    }
}
