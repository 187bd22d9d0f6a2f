/*
 * Runs the proxy's command conversation over a WebSocket: it connects to the host's "api/gate/get"
 * endpoint with a bearer token, then answers request frames through handlers registered on a
 * ProxyProtocol. The handlers cover several areas: version, configuration and installation
 * queries, connector identification, license exchange, database info per administration, SQL
 * script runs, stored procedure calls, data channels, background tasks, and pings. The constructor
 * also installs fresh repository, identification and cache services into the shared
 * OperationalContext. It hands one retry token source to the data channels and inspector channels,
 * and that source and the service-stopping token together cancel the protocol through a linked
 * token. Callers construct the object, await Listen, and then dispose it; Listen turns timeouts
 * and retry cancellations into ProxyRetryException.
 */
namespace Garrera.Proxy.Service.Conversation
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.WebSockets;
    using System.Threading;
    using System.Threading.Tasks;
    using Garrera.Gateway.CloudContracts;
    using Garrera.Gateway.CloudContracts.SocketFrames;
    using Garrera.Gateway.CloudIntegration;
    using Garrera.Gateway.CloudIntegration.Exceptions;
    using Garrera.Gateway.CloudIntegration.Extensions;
    using Garrera.Gateway.CloudIntegration.Protocols;
    using Garrera.Proxy.Service.Handlers;
    using Garrera.Proxy.Service.Repos;
    using Garrera.Proxy.Service.Repos.DataAccess;
    using Garrera.Proxy.Service.Repos.Framework;
    using Garrera.Proxy.Service.Services;
    using Garrera.Proxy.Service.Tasks;
    using Microsoft.Extensions.Configuration;
    using Sap.Data.SQLAnywhere;
    using CloudContracts = Garrera.Gateway.CloudContracts;
    using Garrera5Commands = Garrera.Gateway.CloudContracts.Garrera5Commands;

    #pragma warning disable SA1009 // Closing parenthesis must be spaced correctly
    /// <summary>
    /// Holds one socket and one pair of token sources, all created in the constructor and released
    /// together in Dispose. A ClientWebSocket can connect only once, so each connection attempt
    /// needs a new instance of this class.
    /// </summary>
    internal class ProxyTalksToBocas : IDisposable
    #pragma warning restore SA1009 // Closing parenthesis must be spaced correctly
    {
        /// <summary>
        /// Created in the constructor with the Authorization header already set; it is connected in
        /// Listen and disposed in Dispose.
        /// </summary>
        private readonly ClientWebSocket _ws;

        /// <summary>
        /// Always uses the wss scheme, whatever scheme the configured host has.
        /// </summary>
        private readonly Uri _endpoint;

        /// <summary>
        /// Dispatches incoming frames to the handlers registered in the constructor. Its
        /// CancellationToken is the linked token, so it stops when the service stops or when the
        /// retry source is cancelled.
        /// </summary>
        private readonly ProxyProtocol _baseProtocol;
        private readonly OperationalContext _operationalContext;
        /// <summary>
        /// Registry of per-administration reader/writer locks. Admin handlers register codes here,
        /// and the script handlers take the write lock around execution.
        /// </summary>
        private readonly IAdministratieLocks _administratieLocks;

        /// <summary>
        /// Shared through the context with DataChannelsToPuerto and InspectorChannels so those
        /// components can cancel this conversation. Listen checks it after the protocol loop ends
        /// to decide whether to ask for a retry.
        /// </summary>
        private readonly CancellationTokenSource _bocasConversationRetryToken;
        /// <summary>
        /// Fires when either the service-stopping token or the retry token fires. It is owned here
        /// and disposed in Dispose.
        /// </summary>
        private readonly CancellationTokenSource _linkedCancellationTokenSource;

        #pragma warning disable SA1201 // Elements should appear in the correct order
        #pragma warning disable SA1306 // Field names must begin with lower-case letter
        /// <summary>
        /// Makes Dispose idempotent: a second call finds it true and does nothing.
        /// </summary>
        private bool disposedValue;
        #pragma warning restore SA1201 // Elements should appear in the correct order
        #pragma warning restore SA1306 // Field names must begin with lower-case letter

        /// <summary>
        /// Performs no network I/O; it only builds the endpoint, socket, tokens and protocol,
        /// replaces services on the context, and registers every handler. Nothing is received until
        /// Listen connects. Each Register call pairs a request frame type with the answer type its
        /// lambda returns.
        /// </summary>
        public ProxyTalksToBocas(
            string host,
            string authenticationToken,
            OperationalContext operationalContext,
            CancellationToken serviceStoppingCancellationToken,
            IAdministratieLocks administratieLocks)
        {
            this._operationalContext = operationalContext;
            this._administratieLocks = administratieLocks;

            // A new source per instance, so cancelling it affects only this conversation and not
            // earlier or later ones.
            this._bocasConversationRetryToken = new CancellationTokenSource();

            // Both components get the same source, so a cancel from either one ends this
            // conversation through the linked token.
            this._operationalContext.DataChannelsToPuerto.BocasConversationRetryToken = this._bocasConversationRetryToken;
            this._operationalContext.InspectorChannels.BocasConversationRetryToken = this._bocasConversationRetryToken;

            var serviceUrl = new Uri(host);

            // Keeps the host's authority and LocalPath and appends "api/gate/get" directly to
            // LocalPath. For example, a host whose path is "/" gives the endpoint path
            // "/api/gate/get". The host's scheme and query are discarded.
            this._endpoint = new Uri("wss://" + serviceUrl.Authority + serviceUrl.LocalPath + $"api/gate/get");
            this._ws = new ClientWebSocket();
            // Request headers are sent with the opening handshake, so this has to be set before
            // ConnectAsync in Listen.
            this._ws.Options.SetRequestHeader("Authorization", $"Bearer {authenticationToken}");

            // Read as whole seconds; GetValue<int> yields 0 when the key is missing. The value is
            // passed unchanged to the protocol.
            var webSocketReceiveTimeout = this._operationalContext.Config.GetValue<int>("WebSocketReceiveTimeoutInSeconds");
            this._linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                serviceStoppingCancellationToken, this._bocasConversationRetryToken.Token);
            this._baseProtocol = new ProxyProtocol(this._ws, this._linkedCancellationTokenSource.Token, webSocketReceiveTimeout, operationalContext.Monitor);

            // Lambdas below capture this factory: SetAccess pushes access codes into it, and the
            // startup-completed handler clears its pools. It is also the factory passed into the
            // new RepositoryFactory.
            var connectionFactory = new ConnectionFactoryFromBocas(operationalContext.Monitor, operationalContext.Config);
            // These assignments overwrite whatever the context held, so each new conversation
            // starts with newly created repository, identification, user-rights and cache
            // services.
            operationalContext.RepositoryFactory = new RepositoryFactory(connectionFactory);
            operationalContext.Identification = new Garrera.Connector.Service.Services.ConnectorIdentification(this._operationalContext.ValidationKey, this._operationalContext.Monitor, this._operationalContext.Config);
            operationalContext.GarreraUserRights = new GarreraUserRightsCacheService(operationalContext.RepositoryFactory, operationalContext.Monitor);
            operationalContext.VrijeRubriekenService = new Garrera.Connector.Service.Services.VrijeRubriekenCacheService(operationalContext.Monitor);
            operationalContext.VastegegevensCacheService = new Garrera.Connector.Service.Services.VastegegevensCacheService(operationalContext.Monitor);

            // Builds the answer from process-wide Bootstrap values and configuration. Any
            // exception is logged and rethrown, leaving the protocol to decide what the remote
            // side receives.
            this._baseProtocol.Register<AskForProxyVersion, AnswerForProxyVersion>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForProxyVersion begin");
                try
                {
                    var answer = new AnswerForProxyVersion();
                    answer.ProxyPublishVersion = Bootstrap.Instance.ProxyPublishVersion;
                    answer.ExeFileVersionInfo = Bootstrap.Instance.ExeFileVersionInfo;
                    answer.ProxyEntryAssemblyVersion = Bootstrap.Instance.ProxyEntryAssemblyVersion.ToString(4);
                    answer.MachineName = Environment.MachineName;
                    answer.ProxyInformationalVersion = Bootstrap.Instance.InformationalAssemblyVersion;
                    answer.ConnectorRunningAsService = Bootstrap.Instance.ConnectorRunningAsService;
                    answer.StandAlone = Bootstrap.Instance.IsStandAlone;
                    answer.SessionName = Bootstrap.Instance.SessionName;
                    answer.AgentBootedAtUnc = Bootstrap.Instance.BootedAt;
                    // Automatic update is reported as on unless NoAutomaticUpdate is explicitly
                    // true. A missing key defaults to false, which compares unequal to true and
                    // gives AutomaticUpdate = true.
                    answer.AutomaticUpdate = operationalContext.Config.GetValue<bool?>("NoAutomaticUpdate", false) != true;

                    // Any failure reading UidProxy is reported as Guid.Empty, so the version
                    // answer is still returned instead of failing as a whole.
                    try
                    {
                        answer.UIdProxy = operationalContext.Identification.UidProxy;
                    }
                    catch (Exception)
                    {
                        answer.UIdProxy = Guid.Empty;
                    }

                    // Stores the executable version on the monitor before the success line is
                    // logged.
                    this._operationalContext.Monitor.SetProxyVersion(answer.ExeFileVersionInfo);
                    operationalContext.Monitor.Info("AskForProxyVersion succes, ExeFileVersionInfo:" + answer.ExeFileVersionInfo);
                    return answer;
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForProxyVersion fails");
                    throw;
                }
            });

            // Unlike most handlers, this one has no try/catch, so a LoadPublicKey failure
            // propagates without the "fails" log entry.
            this._baseProtocol.Register<SetJwtPublicKey, SetJwtPublicKeyResponse>(
                message =>
            {
                this._operationalContext.Monitor.Info("SetJwtPublicKey begin");
                this._operationalContext.ValidationKey.LoadPublicKey(message.PublicKey);
                this._operationalContext.Monitor.Info("SetJwtPublicKey succes");
                return new SetJwtPublicKeyResponse();
            });

            this._baseProtocol.Register<AskForConnectorIdentification, AnswerForConnectorIdentification>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForConnectorIdentification begin");
                AnswerForConnectorIdentification answer = null;
                try
                {
                    // The read flag and error text go into the answer as they are, so an
                    // unsuccessful read still yields a normal answer. Only thrown exceptions take
                    // the catch path.
                    var (succesFullyRead, errorMessage) = this._operationalContext.Identification.ReadIdentification();
                    answer = new AnswerForConnectorIdentification
                    {
                        Identification = this._operationalContext.Identification.Identification,
                        ActualFingerprint = Environment.MachineName,
                        IdentificationSuccessFullyRead = succesFullyRead,
                        IdentificationReadError = errorMessage,
                        LocalPathToJwtIdentificationFile = this._operationalContext.Identification.PathToIdentificationJwtFile,
                    };
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForConnectorIdentification fails");
                    throw;
                }

                this._operationalContext.Monitor.Info("AskForConnectorIdentification succes");
                return answer;
            });

            this._baseProtocol.Register<SetConnectorIdentification, SetConnectorIdentificationResponse>(
                message =>
            {
                try
                {
                    this._operationalContext.Monitor.Info("SetConnectorIdentification begin");

                    // The identification is set and its JWT written before UidProxy is read for
                    // the monitor and log lines below.
                    this._operationalContext.Identification.Identification = message.Identification;
                    this._operationalContext.Identification.WriteIdentificationJwt(message.Jwt);

                    // The plain-text copy is written only for a standalone, terminal-server-hosted
                    // proxy. The startup-completed handler checks the same condition.
                    if (Bootstrap.Instance.IsStandAlone && Bootstrap.Instance.IsTerminalServerHosted)
                    {
                        this._operationalContext.Identification.WriteIdentificationPlainText(message.Json);
                    }

                    this._operationalContext.Monitor.SetProxyUid(this._operationalContext.Identification.UidProxy);

                    this._operationalContext.Monitor.Info($"Identified Connector Agent {this._operationalContext.Identification.UidProxy}");
                    this._operationalContext.Monitor.Info("SetConnectorIdentification succes");
                    return new SetConnectorIdentificationResponse();
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "SetConnectorIdentification fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForProxyConfig, AnswerForProxyConfig>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForProxyConfig begin");
                try
                {
                    // The Windows account name the process runs under, reported as an extra
                    // configuration entry.
                    var accountwindowsidentityname = Environment.UserName;

                    var answer = new AnswerForProxyConfig();
                    answer.Config.Add("account:WindowsIdentityName", accountwindowsidentityname);
                    // GetChildren returns only top-level configuration entries. Because those keys
                    // cannot contain ':', none can collide with the "account:WindowsIdentityName"
                    // key added above. Entries that are sections have a null Value.
                    foreach (var currentAppsetting in operationalContext.Config.GetChildren())
                    {
                        answer.Config.Add(currentAppsetting.Key, currentAppsetting.Value);
                    }

                    answer.ProxyUsesCustomConfiguration = true;
                    answer.Garrera5RegistrySettings = Bootstrap.Instance.Registry.GetDictionaryContainingAllRegistrySettings;

                    operationalContext.Monitor.Info("AskForProxyConfig succes");
                    return answer;
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForProxyConfig fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForGarreraInstallation, AnswerForGarreraInstallation>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForGarreraInstallation begin");
                try
                {
                    var answer = new AnswerForGarreraInstallation();
                    answer.GarreraInstallDirectory = Bootstrap.Instance.GarreraInstallDirectory;
                    answer.GarreraBuild = Bootstrap.Instance.GarreraBuild;
                    answer.GarreraServerName = Bootstrap.Instance.GarreraServerName;

                    // Collect data about the Garrera installation
                    answer.Garrera5DBServiceRunning = Bootstrap.Instance.IsServiceRunning(message.Garrera5DBServiceName);

                    // Records the build on the monitor before the answer is returned.
                    operationalContext.Monitor.SetGarreraVersion(answer.GarreraBuild);
                    operationalContext.Monitor.Info("AskForGarreraInstallation succes");

                    return answer;
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForGarreraInstallation fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForGarreraInfo, AnswerForGarreraInfo>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForGarreraInfo begin");
                try
                {
                    // Built from the caller's user id and access code. The using declaration
                    // disposes it when the lambda exits, including on exceptions.
                    using var garreraInfoRepo = operationalContext.RepositoryFactory.BuildGarreraInfoRepoForQSysteem(message.UserId, message.AccessCode, operationalContext.Monitor);
                    var answer = new AnswerForGarreraInfo();

                    // Looks for a loaded assembly named exactly "Sap.Data.SQLAnywhere.v4.5".
                    var sqlAnywhereSdlLoadedInAppDomain = AppDomain.CurrentDomain.GetAssemblies().Where(x => x.GetName().Name.Equals("Sap.Data.SQLAnywhere.v4.5"));
                    // The version is filled in only when exactly one such assembly is loaded. With
                    // zero or several matches, SQLAnywhereDllVersion stays unset.
                    if (sqlAnywhereSdlLoadedInAppDomain.Count() == 1)
                    {
                        var sqlAnywhereVersion = sqlAnywhereSdlLoadedInAppDomain.First().GetName().Version;
                        if (sqlAnywhereVersion != null)
                        {
                            answer.SQLAnywhereDllVersion = sqlAnywhereVersion.ToString();
                        }
                    }

                    answer.Info = garreraInfoRepo.Info();
                    operationalContext.Monitor.Info("AskForGarreraInfo succes");

                    return answer;
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForGarreraInfo fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForLicentie, AnswerForLicentie>(
                message =>
            {
                operationalContext.Monitor.Info("AskForLicentie begin");
                try
                {
                    // Uses the same credentials and repository type as AskForGarreraInfo; the
                    // repository is disposed when the lambda exits.
                    using var garreraInfoRepo = operationalContext.RepositoryFactory.BuildGarreraInfoRepoForQSysteem(message.UserId, message.AccessCode, operationalContext.Monitor);
                    var answer = new AnswerForLicentie();

                    // A missing license becomes a normal failure answer with a reason code, and
                    // the success log line is skipped. Any other exception reaches the outer
                    // catch, is logged, and is rethrown.
                    try
                    {
                        answer.LicBytes = garreraInfoRepo.WhoAmI(message.Vector);
                    }
                    catch (Garrera.Gateway.CloudContracts.Exceptions.GarreraLicenseNotAvailableException)
                    {
                        return new AnswerForLicentie
                        {
                            ReasonFailed = CloudContracts.Exceptions.GarreraLicenseNotRetrievedReasons.LicenseHardwareNotAvailable,
                            Success = false,
                        };
                    }

                    operationalContext.Monitor.Info("AskForLicentie succes");

                    answer.Success = true;
                    return answer;
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForLicentie fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForShowMessageConnector, AnswerForShowMessageConnector>(
                message =>
            {
                // Logs the remote side's text as an info entry and returns an empty
                // acknowledgement.
                this._operationalContext.Monitor.Info(message.Message);
                return new AnswerForShowMessageConnector();
            });

            this._baseProtocol.Register<AskToPutLicentie, AnswerForToPutLicentie>(
                message =>
            {
                // No try/catch here, so repository or write failures propagate straight to the
                // protocol.
                using var environmentRepo = operationalContext.RepositoryFactory.BuildEnvironmentRepoForQSysteem(operationalContext.Monitor);

                var lic = message.LicBytes;
                environmentRepo.PutLicentieData(lic);

                var answer = new AnswerForToPutLicentie();

                operationalContext.Monitor.Info("AskForLicentie succes");

                return answer;
            });

            this._baseProtocol.Register<SetAccess, AnswerSetAccess>(
                message =>
            {
                this._operationalContext.Monitor.Info("SetAccess begin");
                try
                {
                    // Both values are stored on the connection factory captured from the
                    // constructor, not on any repository. Repositories built later through that
                    // factory are the ones affected.
                    connectionFactory.SetAccesscode(message);
                    connectionFactory.SetAuthenticationString(message.AuthenticationString);

                    this._operationalContext.Monitor.Info("SetAccess succes");
                    return new AnswerSetAccess();
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "SetAccess fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForGarreraUid, AnswerForGarreraUid>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForGarreraUid begin");
                try
                {
                    using var environmentRepo = operationalContext.RepositoryFactory.BuildEnvironmentRepoForQSysteem(operationalContext.Monitor);

                    // Guid.Empty means no id is stored yet. A new Guid is then generated and
                    // inserted, and the generated value is the one returned and recorded on the
                    // monitor.
                    Guid garreraProxyUid = environmentRepo.TryReadGarreraProxyUid();
                    if (garreraProxyUid == Guid.Empty)
                    {
                        garreraProxyUid = Guid.NewGuid();
                        environmentRepo.TryInsertGarreraProxyUid(garreraProxyUid);
                    }

                    operationalContext.Monitor.SetGarreraUid(garreraProxyUid);
                    operationalContext.Monitor.Info("AskForGarreraUid succes");

                    return new AnswerForGarreraUid { UidGarreraInstallatie = garreraProxyUid };
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForGarreraUid fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForAdmins, AnswerForAdmins>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForAdmins begin");
                try
                {
                    var result = new AnswerForAdmins();

                    // The repository is disposed as soon as the admin list has been read.
                    // "QSysteem" is registered with the lock registry, as the per-admin handler
                    // does for each admin code.
                    using (var environmentRepo = operationalContext.RepositoryFactory.BuildEnvironmentRepoForQSysteem(operationalContext.Monitor))
                    {
                        result.Administraties = environmentRepo.Admins();
                        this._administratieLocks.RegisterAdministratie("QSysteem");
                    }

                    return result;
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForAdmins fails");
                    throw;
                }
            });

            // Failures are recorded on the Admin object from the request, and that same object is
            // sent back. Only Sybase and SQL Anywhere exceptions are absorbed this way; other
            // exceptions propagate.
            this._baseProtocol.Register<AskForGarreraInfoAdmin, AnswerForGarreraInfoAdmin>(
                message =>
            {
                try
                {
                    // Fetch Administraties Information.
                    Dictionary<string, string> garreraInfo;

                    // Connects to the specific administration given by message.Admin.Code with the
                    // caller's credentials.
                    using (var garreraInfoRepo = operationalContext.RepositoryFactory.BuildGarreraInfoRepoForAdmin(message.UserId, message.AccessCode, message.Admin.Code, operationalContext.Monitor))
                    {
                        garreraInfo = garreraInfoRepo.Info();
                    }

                    // A null result leaves the Admin untouched and unregistered, so
                    // GarreraInfoCallSucceeded keeps the value it arrived with.
                    if (garreraInfo != null)
                    {
                        message.Admin.GarreraInfoCallSucceeded = true;
                        // Each build number is copied only when its key is present. A result
                        // without "DbBuildNr" still counts as succeeded.
                        if (garreraInfo.ContainsKey("DbBuildNr"))
                        {
                            message.Admin.SetDbBuildNr(garreraInfo["DbBuildNr"]);
                        }

                        if (garreraInfo.ContainsKey("GarreraMainBuildNr"))
                        {
                            message.Admin.SetGarreraMainBuildNr(garreraInfo["GarreraMainBuildNr"]);
                        }

                        // Registration happens only after a successful info call, so an
                        // administration that failed here gets no lock entry from this handler.
                        this._administratieLocks.RegisterAdministratie(message.Admin.Code);
                    }

                    return new AnswerForGarreraInfoAdmin { Admin = message.Admin };
                }
                catch (SybaseException saEx)
                {
                    // ToString takes the admin code here, so the warning names the failing
                    // administration.
                    _operationalContext.Monitor.Warning(saEx.ToString(message.Admin.Code));
                    message.Admin.GarreraInfoCallSucceeded = false;
                    message.Admin.GarreraInfoCallException = saEx;
                    return new AnswerForGarreraInfoAdmin { Admin = message.Admin };
                }
                catch (SAException exc)
                {
                    _operationalContext.Monitor.Warning(string.Format("Can't execute Garrera_Info for the admin: {0}, message: {1}, native {2}", message.Admin.Code, exc.Message, exc.NativeError));
                    message.Admin.GarreraInfoCallSucceeded = false;
                    // The SAException is wrapped with a Dutch message naming the administration,
                    // and the wrapped exception travels back on the Admin object.
                    message.Admin.GarreraInfoCallException = SaExceptionHelper.Wrap(exc, "Fout tijdens het aanroepen van Garrera_Info() op administratie " + message.Admin.Code);
                    return new AnswerForGarreraInfoAdmin { Admin = message.Admin };
                }
            });

            this._baseProtocol.Register<AskForClearAllConnectionPools, AnswerForClearAllConnectionPools>(
                message =>
            {
                operationalContext.RepositoryFactory.ClearAllConnectionPools();
                return new AnswerForClearAllConnectionPools();
            });

            this._baseProtocol.Register<AskForOpenDataChannel, AnswerForOpenDataChannel>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForOpenDataChannel begin");
                try
                {
                    // Opens one channel per requested connection in order. If one start throws,
                    // the loop stops, and channels already started stay running.
                    foreach (var connection in message.ConnectionsToOpen)
                    {
                        this._operationalContext.DataChannelsToPuerto.StartDataChannel(connection);
                    }

                    return new AnswerForOpenDataChannel();
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForOpenDataChannel fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskForCloseDataChannels, AnswerForCloseDataChannels>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskForCloseDataChannels begin");
                try
                {
                    this._operationalContext.DataChannelsToPuerto.CloseAllRunningDataChannels();

                    return new AnswerForCloseDataChannels();
                }
                catch (Exception e)
                {
                    this._operationalContext.Monitor.ExceptionThrown(e, "AskForCloseDataChannels fails");
                    throw;
                }
            });

            this._baseProtocol.Register<AskSignalStartupSequenceCompleted, AnswerSignalStartupSequenceCompleted>(
                message =>
            {
                this._operationalContext.Monitor.Info("AskSignalStartupSequenceCompleted begin");

                // Clears the captured factory's pools first, so later connections are opened fresh
                // rather than reusing pooled ones.
                connectionFactory.ClearAllConnectionPools();
                if (operationalContext.Identification != null)
                {
                    // The request's license number is converted to text and then cast explicitly
                    // to the LicentieNummer model type.
                    operationalContext.Identification.LicentieNummer = (CloudContracts.Models.LicentieNummer)message.LicentieNummer.ToString();

                    if (Bootstrap.Instance.IsStandAlone && Bootstrap.Instance.IsTerminalServerHosted)
                    {
                        operationalContext.Identification.WriteIdentificationPlainText();
                    }
                }

                this._operationalContext.Monitor.Info($"Startup Sequence Completed for connector {message.LicentieNummer}");

                return new AnswerSignalStartupSequenceCompleted();
            });

            this._baseProtocol.Register<AskForFileDownload, AnswerForFileDownload>(message =>
            {
                // RunTask returns the task id at once, and the download runs in the background.
                // Its status comes back later in the Pong task statuses.
                var taskid = operationalContext.TaskBoard.RunTask(
                    new DownloadFileTask(message.Parameters));

                return new AnswerForFileDownload() { TaskId = taskid };
            });

            this._baseProtocol.Register<AskForAgentInspection, AnswerForAgentInspection>(message =>
            {
                // The monitor channel is started and HasStopped is always reported as false.
                operationalContext.InspectorChannels.StartMonitorChannel(message, operationalContext.MonitorManager);

                return new AnswerForAgentInspection() { HasStopped = false };
            });

            this._baseProtocol.Register<AskForRemoteGarreraJobExecution, AnswerForRemoteGarreraJobExecution>(message =>
            {
                // Runs GarreraJob.exe from the install directory with the caller's arguments. The
                // handler blocks until the process exits and returns both output streams.
                var process = new System.Diagnostics.Process();
                var garreraJobExe = Path.Combine(
                        Bootstrap.Instance.GarreraInstallDirectory,
                        "GarreraJob.exe");
                process.StartInfo.FileName = garreraJobExe;
                process.StartInfo.Arguments = message.Arguments;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.UseShellExecute = false;
                process.Start();

                // Stderr is drained asynchronously while stdout is read synchronously. If both
                // were read one after the other, a child that fills the stderr pipe while stdout
                // is being read would stall both processes.
                var errorReader = process.StandardError.ReadToEndAsync();
                var lines = process.StandardOutput.ReadToEnd();

                // Called only after stdout is fully read, so the child can no longer be blocked on
                // a full stdout pipe.
                process.WaitForExit();

                // Blocks until stderr has been read to the end. By this point the process has
                // exited, so the read completes.
                var error = errorReader.Result;

                return new AnswerForRemoteGarreraJobExecution
                {
                    Output = lines,
                    Errors = error,
                };
            });

            this._baseProtocol.Register<AskForRemoteUpdate, AnswerForRemoteUpdate>(message =>
            {
                // Updates are refused for a standalone, terminal-server-hosted proxy. The answer
                // has TaskId Guid.Empty and Success false.
                if (Bootstrap.Instance.IsStandAlone && Bootstrap.Instance.IsTerminalServerHosted)
                {
                    return new AnswerForRemoteUpdate
                    {
                        TaskId = Guid.Empty,
                        Success = false,
                        Message = "The proxy is running on terminalserver and for standalone",
                    };
                }

                // Allows only one update at a time: any running task whose exact type is
                // RemoteUpdateTask causes a refusal. A subclass would not match this check.
                if (operationalContext.TaskBoard.RunningTasks.Any(x => x.Value.GetType() == typeof(RemoteUpdateTask)))
                {
                    return new AnswerForRemoteUpdate
                    {
                        TaskId = Guid.Empty,
                        Success = false,
                        Message = "The proxy was already running an update process",
                    };
                }

                operationalContext.Monitor.Info("AskForRemoteUpdate succes");

                // The task id returned here is what AskForTaskCancellation can later pass to
                // TryCancelTask.
                var taskId = operationalContext.TaskBoard.RunTask(
                    new RemoteUpdateTask(message.Parameters));

                return new AnswerForRemoteUpdate
                {
                    TaskId = taskId,
                    Success = true,
                };
            });

            this._baseProtocol.Register<AskForTaskCancellation, AnswerForTaskCancellation>(
                message =>
            {
                // Blocks on the cancellation task's Result, so the handler waits for the task
                // board's answer before replying.
                var cancelled = operationalContext.TaskBoard.TryCancelTask(message.TaskId).Result;

                return new AnswerForTaskCancellation { TaskCanceled = cancelled };
            });

            this._baseProtocol.Register<Ping, Pong>(
                message =>
            {
                // -1 in the Pong means memory was not requested.
                long mem = -1;
                if (message.MemInfo)
                {
                    // Passing false reads the current heap size without forcing a garbage
                    // collection first.
                    mem = GC.GetTotalMemory(false);
                }

                // Info is logged only when it is longer than one character. An empty string or a
                // single character such as "x" is answered without a log line, and the memory line
                // is skipped with it.
                if (message.Info.Length > 1)
                {
                    this._operationalContext.Monitor.Info(message.Info);
                    if (message.MemInfo)
                    {
                        this._operationalContext.Monitor.Info($"Total mem: {mem}");
                    }
                }

                // Each ping marks the command channel as idle on the monitor.
                this._operationalContext.Monitor.CommandChannelIdle();

                // Every ping collects task statuses for the answer. This is how the results of
                // tasks started by the download, update and other handlers reach the remote side.
                var statusses = operationalContext.TaskBoard.GetStatusOfAllRunningTasksAndRemoveThemFromTaskBoard();

                // Echoes Info with "!" appended, so "hi" comes back as "hi!". Bytes carries the
                // memory figure, or -1.
                return new Pong { Info = message.Info + "!", Bytes = mem, TaskStatusses = statusses };
            });

            this._baseProtocol.Register<Garrera.Gateway.CloudContracts.SocketFrames.RunScript, Garrera.Gateway.CloudContracts.SocketFrames.ScriptRunned>(
                message =>
            {
                // A single script is wrapped as a PlaceStoredProcedureCommand with its name and
                // SQL body.
                Garrera5Commands.PlaceStoredProcedureCommand cmd = new Garrera5Commands.PlaceStoredProcedureCommand();
                cmd.Name = message.Name;
                cmd.SqlBody = message.Script;

                try
                {
                    // The repository is built before the lock is taken, so a connection failure is
                    // caught below without ever holding the lock.
                    using var managementRepo = operationalContext.RepositoryFactory.BuildManagementRepoForAdmin(message.Databasenaam, operationalContext.Monitor);
                    var aLock = this._administratieLocks.GetAdministrationLocker(message.Databasenaam);
                    // Holds the administration's write lock only while the script executes. The
                    // finally block releases it even when execution throws, so other holders of
                    // the same lock are not blocked.
                    aLock.EnterWriteLock();
                    Garrera5Commands.PlaceStoredProcedureReply reply;
                    // Times only the execution itself, not the lock wait or repository creation.
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        reply = managementRepo.ExecuteSqlScript(cmd);
                    }
                    finally
                    {
                        sw.Stop();
                        aLock.ExitWriteLock();
                    }

                    // Logs database, script name, result and elapsed milliseconds at verbose
                    // level.
                    this._operationalContext.Monitor.Verbose($"Dbn [{message.Databasenaam}] Script [{cmd.Name}] {(reply.Succes ? "Succes" : "Failed")} Took: {sw.ElapsedMilliseconds}ms");

                    return new CloudContracts.SocketFrames.ScriptRunned
                    {
                        Succes = reply.Succes,
                        Info = reply.SerialResult,
                        ExceptionMessage = reply.ExceptionMessage,
                        NativeError = reply.NativeError,
                        ExecutionTime = sw.Elapsed,
                    };
                }
                catch (Garrera.Gateway.CloudIntegration.Exceptions.GarreraDatabaseServerInaccessableException exception)
                {
                    return new CloudContracts.SocketFrames.ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = exception.Message,
                    };
                }
                catch (GarreraDatabaseServerInvalidLoginException exception)
                {
                    return new CloudContracts.SocketFrames.ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = exception.Message,
                    };
                }
                catch (SybaseException exception)
                {
                    return new CloudContracts.SocketFrames.ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = exception.Message,
                    };
                }
                catch (ProxyGeneralException exc)
                {
                    return new CloudContracts.SocketFrames.ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = exc.Message,
                    };
                }
            });

            this._baseProtocol.Register<Garrera.Gateway.CloudContracts.SocketFrames.RunScripts, Garrera.Gateway.CloudContracts.SocketFrames.ScriptsRunned>(
                message =>
            {
                try
                {
                    using var managementRepo = operationalContext.RepositoryFactory.BuildManagementRepoForAdmin(message.Databasenaam, operationalContext.Monitor);
                    // All scripts are passed as one command to the transactional executor, which
                    // reports overall success and per-script results.
                    var passingmessage = new Garrera5Commands.PlaceStoredProcedureCommands();
                    passingmessage.Name = message.SetsName;
                    passingmessage.SqlScripts = message.ScriptsToRun;

                    var aLock = this._administratieLocks.GetAdministrationLocker(message.Databasenaam);
                    // Uses the same write-lock discipline as the single-script handler, held only
                    // around execution.
                    aLock.EnterWriteLock();
                    Garrera5Commands.PlaceStoredProcedureReplies reply;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    try
                    {
                        reply = managementRepo.ExecuteSqlScriptsTransactional(passingmessage);
                    }
                    finally
                    {
                        sw.Stop();
                        aLock.ExitWriteLock();
                    }
                    
                    // When execution completes, FailedDueScriptErrors is simply the negation of
                    // success. The catch branches below set it to false to mark failures that came
                    // before any script ran.
                    return new CloudContracts.SocketFrames.ScriptsRunned
                    {
                        Scripts = reply.Results,
                        Success = reply.ExecutedSuccessfully,

                        ExecutionTimeOfAllScripts = sw.Elapsed,

                        FailedDueScriptErrors = !reply.ExecutedSuccessfully,
                    };
                }
                catch (Garrera.Gateway.CloudIntegration.Exceptions.GarreraDatabaseServerInaccessableException ex)
                {
                    // The Info text separates connection failures from Sybase and proxy
                    // exceptions, while FailedDueScriptErrors stays false in every case.
                    return new CloudContracts.SocketFrames.ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", kan geen verbinding met database maken",
                        ExceptionMessage = ex.Message,
                        FailedDueScriptErrors = false,
                    };
                }
                catch (GarreraDatabaseServerInvalidLoginException ex)
                {
                    return new CloudContracts.SocketFrames.ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", kan geen verbinding met database maken",
                        ExceptionMessage = ex.Message,
                        FailedDueScriptErrors = false,
                    };
                }
                catch (SybaseException exception)
                {
                    return new CloudContracts.SocketFrames.ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", SybaseException occured",
                        ExceptionMessage = exception.Message,
                        FailedDueScriptErrors = false,
                    };
                }
                catch (ProxyGeneralException exc)
                {
                    return new CloudContracts.SocketFrames.ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", ProxyGeneralException occured",
                        ExceptionMessage = exc.Message,
                        FailedDueScriptErrors = false,
                    };
                }
            });

            this._baseProtocol.Register<CallStoredProcedure, ResponseFromStoredProcedure>(
                message =>
            {   
                var cmd = new Garrera5Commands.CallStoredProcedureCommand();
                cmd.Name = message.Name;
                // Each request parameter is copied by name and value into the command's parameter
                // list, keeping the original order.
                cmd.Parameters = message.Parameters.Select(p => new Garrera5Commands.ProxyStoredProcParam { Name = p.Name, Value = p.Value }).ToList();
                cmd.Result = message.ResultsetType;

                var reply = new CloudContracts.SocketFrames.ResponseFromStoredProcedure();

                try
                {
                    // RunAsDba selects DBA impersonation; otherwise the caller is built with no
                    // impersonation.
                    var callerFlags = message.RunAsDba ? Impersonate.AsDba : Impersonate.None;
                    using (var storedProcCallingRepo = operationalContext.RepositoryFactory.BuildStoredProcCaller(message.Databasenaam, operationalContext.Monitor, callerFlags))
                    {
                        // Succes is set only after the call returns, and the caller is disposed
                        // when the using block ends.
                        reply.SerialResult = storedProcCallingRepo.CallStoredProc(cmd);
                        reply.Succes = true;
                        return reply;
                    }
                }
                catch (SAException exc)
                {
                    return new CloudContracts.SocketFrames.ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = exc.Message,
                        NativeError = exc.NativeError,
                        ExceptionThrown = exc.ToString(),
                        ExceptionThrownTypeName = exc.GetType().Name,
                    };
                }
                catch (Garrera.Gateway.CloudIntegration.Exceptions.GarreraDatabaseServerInaccessableException ex)
                {
                    return new CloudContracts.SocketFrames.ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = ex.Message,                        
                    };
                }
                catch (ProxyGeneralException exc)
                {
                    return new CloudContracts.SocketFrames.ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = exc.Message,
                    };
                }
                catch (Exception exc)
                {
                    return new CloudContracts.SocketFrames.ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = exc.Message,
                    };
                }
            });

            this._baseProtocol.Register<SimulateException, AnswerSucces>(
                message =>
            {
                // Always throws with the supplied text, so no AnswerSucces is ever produced and
                // the protocol's handling of a failing handler is exercised.
                throw new Exception(message.Melding);
            });
        }

        /// <summary>
        /// Connects the socket and runs the protocol's receive loop until it returns or throws. A
        /// caller that receives ProxyRetryException is expected to build a new instance, because
        /// this socket cannot connect again.
        /// </summary>
        public async Task Listen()
        {
            try
            {
                // Uses the linked token, so stopping the service or cancelling the retry source
                // also aborts a connect that is still in progress.
                await this._ws.ConnectAsync(this._endpoint, this._baseProtocol.CancellationToken);
                await this._baseProtocol.Listen();
            }
            catch (OperationCanceledException) when (this._baseProtocol.CancellationToken.IsCancellationRequested)
            {
                return;
            }
            catch (TaskTimedOutException exception)
            {
                this._operationalContext.Monitor.Warning("Websocket conversatie timed-out in ProxyTalksToBocas.");
                throw new Garrera.Gateway.CloudIntegration.Exceptions.ProxyRetryException("Retrying connector", exception);
            }
            catch (SocketNotOpenException)
            {
                throw;
            }
            catch (System.Net.WebSockets.WebSocketException e)
            {
                this._operationalContext.Monitor.ExceptionThrown(e, string.Empty);
                throw;
            }
            catch (Exception)
            {
                throw;
            }

            // Reached only when the protocol loop returned normally. If the retry source was
            // cancelled, a ProxyRetryException asks the caller to reconnect.
            if (this._bocasConversationRetryToken.IsCancellationRequested)
            {
                throw new Garrera.Gateway.CloudIntegration.Exceptions.ProxyRetryException("Retrying connector");
            }
        }

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Guarded so repeated calls do nothing after the first.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    // Releases the socket and the linked token source. Both are owned by this
                    // instance, created in the constructor and not shared.
                    this._ws.Dispose();
                    this._linkedCancellationTokenSource.Dispose();
                }

                this.disposedValue = true;
            }
        }

        // This code added to correctly implement the disposable pattern.
        void IDisposable.Dispose()
        {
            // Implemented explicitly, so callers must hold the object as IDisposable or use a
            // using statement to dispose it.
            this.Dispose(true);
        }
    }
}
