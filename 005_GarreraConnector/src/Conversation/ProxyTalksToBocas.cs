/*
 * Holds one websocket conversation between the connector and its cloud peer: the peer sends
 * request frames, and this side answers each one from local state, the Garrera database or
 * background tasks. The constructor does all the wiring. It builds the websocket endpoint and
 * bearer header, creates a ProxyProtocol over the socket, registers a handler for each request
 * type, and replaces the repository factory and cache services on the shared OperationalContext.
 * ListenAsync must be called after construction to connect and run the protocol loop, and it turns
 * a cancelled or timed-out conversation into a ProxyRetryException. The conversation ends when
 * either the agent stop token fires or a cancellation source shared with the data and inspector
 * channels is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Garrera.Connector.Context;
using Garrera.Connector.Repos;
using Garrera.Connector.Repos.DataAccess;
using Garrera.Connector.Repos.Framework;
using Garrera.Connector.SelfUpdater;
using Garrera.Connector.Services;
using Garrera.Connector.Tasks;
using Garrera.Gateway.CloudContracts;
using Garrera.Gateway.CloudContracts.BocasCommands;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudContracts.Models;
using Garrera.Gateway.CloudContracts.Exceptions;
using static Garrera.Gateway.CloudContracts.SocketFrames;
using Garrera.Gateway.CloudIntegration;
using Garrera.Gateway.CloudIntegration.Exceptions;
using Garrera.Gateway.CloudIntegration.Extensions;
using Garrera.Gateway.CloudIntegration.Protocols;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using SixLabors.ImageSharp.Memory;
using CallStoredProcedure =
    Garrera.Gateway.CloudContracts.SocketFrames.CallStoredProcedure;
using Garrera.Connector.Common.Configuration;
using SimulateException = Garrera.Gateway.CloudContracts.SocketFrames.SimulateException;

namespace Garrera.Connector.Conversation
{
    /// <summary>
    /// Owns the ClientWebSocket and disposes it. The protocol, repository factory and caches it
    /// creates stay reachable through OperationalContext after this object is disposed.
    /// </summary>
    internal class ProxyTalksToBocas : IDisposable
    {
        private readonly ClientWebSocket _ws;
        /// <summary>
        /// Built once in the constructor from the host string and used by ListenAsync to connect.
        /// </summary>
        private readonly Uri _endpoint;
        /// <summary>
        /// Dispatches incoming frames to the handlers registered in the constructor and carries the
        /// linked cancellation token used for connecting.
        /// </summary>
        private readonly ProxyProtocol _baseProtocol;
        private readonly OperationalContext _operationalContext;
        /// <summary>
        /// Per-administration reader/writer locks; administrations are registered when they are
        /// listed or queried, and script runs take their write lock.
        /// </summary>
        private readonly IAdministratieLocks _administratieLocks;
        private readonly ISelfUpdater _selfUpdater;
        private readonly IContext _context;
        /// <summary>
        /// Cancelling this source ends only the current conversation, not the agent. Because the
        /// same instance is also stored on the data and inspector channels, either of them can end
        /// the conversation, and ListenAsync then reports a retry.
        /// </summary>
        private readonly CancellationTokenSource _bocasConversationCts;
        /// <summary>
        /// Makes Dispose idempotent, so a second call does nothing.
        /// </summary>
        private bool disposedValue;

        public ProxyTalksToBocas(string host,
            CancellationToken agentStopRequestedCancellationToken,
            string authenticationToken,
            OperationalContext operationalContext,
            IAdministratieLocks administratieLocks,
            ISelfUpdater selfUpdater,
            IContext context,
            IOptions<BocasConversationOptions> bocasConversationOptions)
        {
            // The dependencies are stored before any handler is registered, because the handler
            // lambdas read these fields whenever a frame arrives.
            _operationalContext = operationalContext;
            _administratieLocks = administratieLocks;
            _selfUpdater = selfUpdater;
            _context = context;

            // Appended directly to the host's LocalPath with no separator added, so the host path
            // needs a trailing slash. A path of "/" gives "/api/gate/get", while "/base" gives
            // "/baseapi/gate/get".
            const string serviceName = "api/gate/get";

            _bocasConversationCts = new CancellationTokenSource();
            var token = _bocasConversationCts.Token;
            // The callback only logs. It runs when the conversation source is cancelled, not when
            // the agent stop token fires, because it is registered on this source's own token.
            token.Register(() =>
            {
                _operationalContext.Monitor.Warning("Bocas conversation retry token cancelled.");
            });
            // Both channel holders receive the same source instance, so a cancellation from either
            // of them reaches the linked token built below.
            _operationalContext.DataChannelsToPuerto.BocasConversationRetryToken =
                _bocasConversationCts;
            _operationalContext.InspectorChannels.BocasConversationRetryToken =
                _bocasConversationCts;

            // Parsing the host here throws UriFormatException for a malformed host, before the
            // socket or protocol exist.
            var uri = new Uri(host);

            // Only the prefix of the raw host string is tested, case-insensitively. A host
            // starting with "https" gets "wss"; anything else, including "http", gets "ws".
            var scheme = host.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
            // Only the authority (host and port) and the path of the host are kept; any query or
            // fragment is dropped.
            _endpoint = new Uri(scheme + "://" + uri.Authority + uri.LocalPath + serviceName);

            _ws = new ClientWebSocket();
            // The token is sent as a bearer header on the websocket upgrade request, so it has to
            // be set here, before ConnectAsync runs in ListenAsync.
            _ws.Options.SetRequestHeader("Authorization", "Bearer " + authenticationToken);

            // The linked token is cancelled when the agent is stopping or when the conversation
            // source is cancelled. It is the token that both the protocol and ConnectAsync use.
            var conversationCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(
                agentStopRequestedCancellationToken, _bocasConversationCts.Token);
            
            // ReplyMustArriveInNumberOfSeconds starts from the configured options, and the peer
            // can change it later through AskSetAgentConfigOptions.
            _baseProtocol = new ProxyProtocol(_ws,
                conversationCancellationTokenSource.Token,
                1000,
                operationalContext.Monitor)
            {
                ReplyMustArriveInNumberOfSeconds = bocasConversationOptions.Value.ReplyMustArriveInNumberOfSeconds
            };

            // This connection factory is shared by the repository factory and by the SetAccess and
            // startup-sequence handlers. Access codes the peer sets therefore apply to every
            // repository built afterwards.
            var connectionFactory =
                new ConnectionFactoryFromBocas(operationalContext.Monitor, operationalContext.Config, _context);

            // These services are replaced on the shared context each time a conversation object is
            // constructed, so cached rights and field data from an earlier conversation are not
            // carried over.
            operationalContext.RepositoryFactory = new RepositoryFactory(connectionFactory);
            operationalContext.GarreraUserRights = new GarreraUserRightsCacheService(
                operationalContext.RepositoryFactory,
                operationalContext.Monitor);
            operationalContext.VrijeRubriekenService =
                new VrijeRubriekenCacheService(operationalContext.Monitor);
            operationalContext.VrijeRubriekenService2 =
                new VrijeRubriekenCacheServiceV2(operationalContext.Monitor);
            operationalContext.VastegegevensCacheService =
                new VastegegevensCacheService(operationalContext.Monitor);

            // Answers with version and host facts. The three version fields all carry the assembly
            // file version, and the config-command, update-strategy and automatic-update flags are
            // fixed values.
            _baseProtocol.Register<AskForProxyVersion, AnswerForProxyVersion>(message =>
            {
                _operationalContext.Monitor.Info("AskForProxyVersion begin");
                try
                {
                    var reply = new AnswerForProxyVersion
                    {
                        ProxyPublishVersion = _context.Connector.AssemblyFileVersion,
                        ExeFileVersionInfo = _context.Connector.AssemblyFileVersion,
                        ProxyEntryAssemblyVersion = _context.Connector.AssemblyFileVersion,
                        MachineName = Environment.MachineName,
                        ProxyInformationalVersion = _context.Connector.AssemblyInformationalVersion,
                        ConnectorRunningAsService = _context.Connector.IsWindowsService,
                        StandAlone = _context.GarreraErp.IsStandaloneByRegistry,
                        SessionName = _context.Host.SessionName,
                        AgentBootedAtUnc = _context.Connector.BootedTime.DateTime,
                        AgentAcceptsConfigCommand = true,
                        UpdateStrategy = UpdateStrategy.SelfUpdater,
                        AutomaticUpdate = true
                    };
                    // Identification is null-forgiven, not checked. A missing identification
                    // therefore throws here, and the reply falls back to Guid.Empty instead of
                    // failing the whole request.
                    try
                    {
                        reply.UIdProxy = _context.Connector.Identification!.UidProxy;
                    }
                    catch (Exception)
                    {
                        reply.UIdProxy = Guid.Empty;
                    }

                    // Stores the version on the monitor before replying, so that log entries
                    // written later carry it.
                    _operationalContext.Monitor.SetProxyVersion(reply.ExeFileVersionInfo);
                    _operationalContext.Monitor.Info("AskForProxyVersion succes, ExeFileVersionInfo:" +
                                                     reply.ExeFileVersionInfo);
                    return reply;
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForProxyVersion fails");
                    throw;
                }
            });
            // There is no try/catch here, so an exception from LoadPublicKey, including one caused
            // by a null Identification, goes straight back to the protocol without being logged by
            // this handler.
            _baseProtocol.Register<SetJwtPublicKey, SetJwtPublicKeyResponse>(frame =>
            {
                _operationalContext.Monitor.Info("SetJwtPublicKey begin");
                _context.Connector.Identification!.LoadPublicKey(frame.PublicKey);
                _operationalContext.Monitor.Info("SetJwtPublicKey succes");
                return new SetJwtPublicKeyResponse();
            });

            // A failed read is not an exception. ReadIdentification returns a success flag and
            // error text, and both are passed to the peer together with the current identification
            // JSON and the JWT file path.
            _baseProtocol.Register<AskForConnectorIdentification, AnswerForConnectorIdentification>(message =>
            {
                _operationalContext.Monitor.Info("AskForConnectorIdentification begin");
                AnswerForConnectorIdentification? answer = null;
                try
                {
                    (var success, string? readError) = _context.Connector.Identification!.ReadIdentification();
                    answer = new AnswerForConnectorIdentification
                    {
                        Identification = _context.Connector.Identification.IdentificationAsJson,
                        ActualFingerprint = Environment.MachineName,
                        IdentificationSuccessFullyRead = success,
                        IdentificationReadError = readError,
                        LocalPathToJwtIdentificationFile = _context.Connector.Identification.PathToIdentificationJwtFile
                    };
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForConnectorIdentification fails");
                    throw;
                }

                _operationalContext.Monitor.Info("AskForConnectorIdentification succes");

                // The answer is always set by this point, because the try block either assigns it
                // or rethrows.
                return answer!;
            });

            // Order matters. The JSON is stored first, then the JWT file is written, and only
            // standalone installs on a terminal server also get a plain-text copy. UidProxy is
            // read after these writes, so the monitor gets the newly set identity.
            _baseProtocol.Register<SetConnectorIdentification, SetConnectorIdentificationResponse>(message =>
            {
                try
                {
                    _operationalContext.Monitor.Info("SetConnectorIdentification begin");
                    _context.Connector.Identification!.IdentificationAsJson = message.Identification;
                    _context.Connector.Identification.WriteIdentificationJwt(message.Jwt);
                    if (_context.GarreraErp.IsStandaloneByRegistry && _context.Host.IsTerminalServerHosted)
                    {
                        _context.Connector.Identification.WriteIdentificationPlainText(message.Json);
                    }

                    _operationalContext.Monitor.SetProxyUid(_context.Connector.Identification.UidProxy);
                    _operationalContext.Monitor.Info($"Identified Connector Agent {_context.Connector.Identification.UidProxy}");
                    _operationalContext.Monitor.Info("SetConnectorIdentification succes");
                    return new SetConnectorIdentificationResponse();
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "SetConnectorIdentification fails");
                    throw;
                }
            });

            // Reports the Windows user name plus the top-level configuration entries. GetChildren
            // yields only top-level sections, and a section that has nested keys contributes a
            // null value rather than its children.
            _baseProtocol.Register<AskForProxyConfig, AnswerForProxyConfig>(message =>
            {
                _operationalContext.Monitor.Info("AskForProxyConfig begin");
                try
                {
                    var windowsIdentityName = Environment.UserName;

                    var result = new AnswerForProxyConfig();
                    result.Config.Add("account:WindowsIdentityName", windowsIdentityName);
                    foreach (var section in operationalContext.Config.GetChildren())
                    {
                        result.Config.Add(section.Key, section.Value);
                    }

                    // This flag is always true in the reply, and the full set of ERP registry keys
                    // is sent along with it.
                    result.ProxyUsesCustomConfiguration = true;
                    result.Garrera5RegistrySettings = _context.GarreraErp.AllGarreraErpRegistryKeys;
                    operationalContext.Monitor.Info("AskForProxyConfig succes");
                    return result;
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForProxyConfig fails");
                    throw;
                }
            });
            // Reads installation facts from the ERP context and stores the build on the monitor,
            // so later log entries carry it.
            _baseProtocol.Register<AskForGarreraInstallation, Garrera.Gateway.CloudContracts.SocketFrames.AnswerForGarreraInstallation>(message =>
            {
                _operationalContext.Monitor.Info("AskForGarreraInstallation begin");
                try
                {
                    var reply = new Garrera.Gateway.CloudContracts.SocketFrames.AnswerForGarreraInstallation
                    {
                        GarreraInstallDirectory = _context.GarreraErp.GarreraErpInstallDirectory,
                        GarreraBuild = _context.GarreraErp.GarreraErpBuild,
                        GarreraServerName = _context.GarreraErp.GarreraErpServerName,
                        Garrera5DBServiceRunning = _context.GarreraErp.IsGarreraErpDBServerRunning
                    };
                    operationalContext.Monitor.SetGarreraVersion(reply.GarreraBuild);
                    _operationalContext.Monitor.Info("AskForGarreraInstallation succes");
                    return reply;
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForGarreraInstallation fails");
                    throw;
                }
            });
            _baseProtocol.Register<AskForGarreraInfo, AnswerForGarreraInfo>(message =>
            {
                _operationalContext.Monitor.Info("AskForGarreraInfo begin");
                try
                {
                    // The repository is opened against QSysteem with the caller's user and access
                    // code, and it is disposed before the reply is returned.
                    using (var repo = operationalContext.RepositoryFactory.BuildGarreraInfoRepoForQSysteem(message.UserId, message.AccessCode, operationalContext.Monitor))
                    {
                        var answer = new AnswerForGarreraInfo();

                        // The SQL Anywhere provider version is filled in only when exactly one
                        // loaded assembly has that exact name and that assembly reports a version.
                        // With none loaded, or several, the field keeps its default.
                        var assemblies = AppDomain.CurrentDomain.GetAssemblies()
                            .Where(x => x.GetName().Name.Equals("Sap.Data.SQLAnywhere.v4.5"));
                        if (assemblies.Count() == 1)
                        {
                            var version = assemblies.First().GetName().Version;
                            if (version != null)
                            {
                                answer.SQLAnywhereDllVersion = version.ToString();
                            }
                        }

                        answer.Info = repo.Info();
                        _operationalContext.Monitor.Info("AskForGarreraInfo succes");
                        return answer;
                    }
                }
                catch (GarreraDatabaseServerTooManyConnectionsException ex)
                {
                    // A too-many-connections failure is logged with the QSysteem name in its text
                    // and then rethrown. Every catch in this handler rethrows, so the peer always
                    // sees the failure.
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForGarreraInfo fails.. " + ex.ToString("QSysteem"));
                    throw;
                }
                catch (SybaseException ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForGarreraInfo fails");
                    throw;
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForGarreraInfo fails");
                    throw;
                }
            });

            _baseProtocol.Register<AskForLicentie, Garrera.Gateway.CloudContracts.SocketFrames.AnswerForLicentie>(message =>
            {
                _operationalContext.Monitor.Info("AskForLicentie begin");
                // BulkLicNr is an optional configuration value. When it is absent nothing is
                // logged and the reply carries null in BulkLNr.
                var bulkLicNr =
                    _operationalContext.Config.GetValue<string?>(
                        "BulkLicNr");
                if (bulkLicNr != null)
                {
                    _operationalContext.Monitor.Info("BulkLicNr " + bulkLicNr);
                }

                try
                {
                    using (var repo = operationalContext.RepositoryFactory
                        .BuildGarreraInfoRepoForQSysteem(message.UserId, message.AccessCode, operationalContext.Monitor))
                    {
                        var answer = new Garrera.Gateway.CloudContracts.SocketFrames.AnswerForLicentie();

                        try
                        {
                            // WhoAmI produces the license bytes for the vector the peer sent. Only
                            // a missing license is handled locally; the next catch handles that
                            // case.
                            answer.LicBytes = repo.WhoAmI(message.Vector);
                        }
                        catch (GarreraLicenseNotAvailableException)
                        {
                            // A missing license becomes a failure reply with reason
                            // GarreraMainMessedUp instead of an exception, and BulkLNr is not set
                            // on this path. Any other exception reaches the outer catch, which
                            // logs and rethrows it.
                            var answerFalied = new Garrera.Gateway.CloudContracts.SocketFrames.AnswerForLicentie
                            {
                                ReasonFailed = Garrera.Gateway.CloudContracts.Exceptions.GarreraLicenseNotRetrievedReasons
                                    .GarreraMainMessedUp,
                                Success = false
                            };
                            return answerFalied!;
                        }

                        _operationalContext.Monitor.Info("AskForLicentie succes");
                        answer.BulkLNr = bulkLicNr;
                        answer.Success = true;
                        return answer!;
                    }
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForLicentie fails");
                    throw;
                }
            });
            _baseProtocol.Register<AskForShowMessageConnector, AnswerForShowMessageConnector>(message =>
            {
                // Relays the peer's text into the connector log and returns an empty answer.
                _operationalContext.Monitor.Info(message.Message);
                return new AnswerForShowMessageConnector();
            });

            _baseProtocol.Register<AskToPutLicentie, AnswerForToPutLicentie>(message =>
            {
                // Writes the license bytes into QSysteem through the environment repository. There
                // is no try/catch, so a failure propagates without being logged here.
                using (var repo = operationalContext.RepositoryFactory
                    .BuildEnvironmentRepoForQSysteem(operationalContext.Monitor))
                {
                    var licenceBytes = message.LicBytes;
                    repo.PutLicentieData(licenceBytes);

                    var answer = new AnswerForToPutLicentie();
                    _operationalContext.Monitor.Info("AskForLicentie succes");
                    return answer!;
                }
            });

            _baseProtocol.Register<SetAccess, AnswerSetAccess>(frame =>
            {
                _operationalContext.Monitor.Info("SetAccess begin");
                try
                {
                    // The access code is set first and the authentication string second, both on
                    // the shared connection factory. Repositories built after this reply use the
                    // new credentials.
                    connectionFactory.SetAccesscode(frame);
                    connectionFactory.SetAuthenticationString(frame.AuthenticationString);
                    _operationalContext.Monitor.Info("SetAccess succes");
                    return new AnswerSetAccess();
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "SetAccess fails");
                    throw;
                }
            });

            _baseProtocol.Register<AskForGarreraUid, AnswerForGarreraUid>(message =>
            {
                _operationalContext.Monitor.Info("AskForGarreraUid begin");
                try
                {
                    using (var repo = operationalContext.RepositoryFactory.BuildEnvironmentRepoForQSysteem(operationalContext.Monitor))
                    {
                        // Read-or-create. An empty Guid means none is stored, so a new one is
                        // generated and inserted. The reply carries that Guid whatever
                        // TryInsertGarreraProxyUid reports.
                        var garreraProxyUid = repo.TryReadGarreraProxyUid();
                        if (garreraProxyUid == Guid.Empty)
                        {
                            garreraProxyUid = Guid.NewGuid();
                            repo.TryInsertGarreraProxyUid(garreraProxyUid);
                        }

                        operationalContext.Monitor.SetGarreraUid(garreraProxyUid);
                        _operationalContext.Monitor.Info("AskForGarreraUid succes");
                        return new AnswerForGarreraUid
                        {
                            UidGarreraInstallatie = garreraProxyUid
                        };
                    }
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForGarreraUid fails");
                    throw;
                }
            });
            _baseProtocol.Register<AskForAdmins, AnswerForAdmins>(message =>
            {
                _operationalContext.Monitor.Info("AskForAdmins begin");
                try
                {
                    List<AdminDescriptor> result;

                    using (var repo = operationalContext.RepositoryFactory
                        .BuildEnvironmentRepoForQSysteem(operationalContext.Monitor))
                    {
                        // The admin list comes from the QSysteem environment repository, and
                        // QSysteem is registered with the administration locks each time the list
                        // is read.
                        result = repo.Admins();
                        _administratieLocks.RegisterAdministratie("QSysteem");
                    }

                    // Every returned descriptor is reported as not blocked, whatever value the
                    // database held.
                    foreach (var a in result)
                    {
                        a.Geblokkeerd = 0;
                    }
                    
                    return new AnswerForAdmins
                    {
                        Administraties = result
                    };
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForAdmins fails");
                    throw;
                }
            });
            // Fills build numbers into the admin object the peer sent and returns that same
            // object. Failures of the caught kinds are recorded in that object instead of being
            // thrown; any other exception type propagates to the protocol.
            _baseProtocol.Register<AskForGarreraInfoAdmin, AnswerForGarreraInfoAdmin>(message =>
            {
                try
                {
                    Dictionary<string, string>? infoResult;
                    using (var repo = operationalContext.RepositoryFactory
                        .BuildGarreraInfoRepoForAdmin(message.UserId,
                            message.AccessCode,
                            message.Admin.Code,
                            operationalContext.Monitor))
                    {
                        infoResult = repo.Info();
                    }

                    // A null info result leaves GarreraInfoCallSucceeded as it was received and
                    // skips lock registration. Only a non-null result marks the call as succeeded
                    // and registers the administration.
                    if (infoResult != null)
                    {
                        message.Admin.GarreraInfoCallSucceeded = true;
                        // Each key is optional. A missing key leaves that build number unset on
                        // the admin.
                        if (infoResult.ContainsKey("DbBuildNr"))
                        {
                            message.Admin.SetDbBuildNr(infoResult["DbBuildNr"]);
                        }

                        if (infoResult.ContainsKey("GarreraMainBuildNr"))
                        {
                            message.Admin.SetGarreraMainBuildNr(infoResult["GarreraMainBuildNr"]);
                        }

                        _administratieLocks.RegisterAdministratie(message.Admin.Code);
                    }
                    
                    return new AnswerForGarreraInfoAdmin
                    {
                        Admin = message.Admin
                    };
                }
                catch (GarreraDatabaseServerTooManyConnectionsException e)
                {
                    // A database-side failure does not fail the request. The admin comes back with
                    // the failure flag set and the exception attached.
                    _operationalContext.Monitor.Warning(e.ToString(message.Admin.Code));
                    message.Admin.GarreraInfoCallSucceeded = false;
                    message.Admin.GarreraInfoCallException = e;

                    return new AnswerForGarreraInfoAdmin
                    {
                        Admin = message.Admin
                    };
                }
                catch (SybaseException ex)
                {
                    _operationalContext.Monitor.Warning(ex.ToString(message.Admin.Code));
                    message.Admin.GarreraInfoCallSucceeded = false;
                    message.Admin.GarreraInfoCallException = ex;

                    return new AnswerForGarreraInfoAdmin
                    {
                        Admin = message.Admin
                    };
                }
                catch (Sap.Data.SQLAnywhere.SAException ex)
                {
                    // SAException is wrapped with a message naming the administration before it is
                    // attached to the admin, so the native error text travels with it.
                    _operationalContext.Monitor.Warning($"Can't execute Garrera_Info for the admin: {message.Admin.Code}, message: {ex.Message}, native {ex.NativeError}");
                    message.Admin.GarreraInfoCallSucceeded = false;
                    message.Admin.GarreraInfoCallException =
                        SaExceptionHelper.Wrap(ex, "Fout tijdens het aanroepen van Garrera_Info() op administratie " + message.Admin.Code);

                    return new AnswerForGarreraInfoAdmin
                    {
                        Admin = message.Admin
                    };
                }
                catch (ArgumentException ex)
                {
                    // An unavailable administration is reported as failed, but no exception is
                    // attached to the admin on this path.
                    _operationalContext.Monitor.Warning("Administratie niet beschikbaar. " + ex.Message);
                    message.Admin.GarreraInfoCallSucceeded = false;
                    return new AnswerForGarreraInfoAdmin
                    {
                        Admin = message.Admin
                    };
                }
            });
            _baseProtocol.Register<AskForClearAllConnectionPools, AnswerForClearAllConnectionPools>(message =>
            {
                // Clears the pools through the repository factory, whereas the startup-sequence
                // handler clears them on the connection factory directly.
                operationalContext.RepositoryFactory.ClearAllConnectionPools();
                return new AnswerForClearAllConnectionPools();
            });
            _baseProtocol.Register<AskForOpenDataChannel, AnswerForOpenDataChannel>(message =>
            {
                _operationalContext.Monitor.Info("AskForOpenDataChannel begin");
                try
                {
                    // Channels are started one at a time. If one start throws, the channels
                    // already started stay open and the remaining ones are not started.
                    foreach (var con in message.ConnectionsToOpen)
                    {
                        operationalContext.DataChannelsToPuerto.StartDataChannel(con);
                    }

                    return new AnswerForOpenDataChannel();
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForOpenDataChannel fails");
                    throw;
                }
            });
            _baseProtocol.Register<AskForCloseDataChannels, AnswerForCloseDataChannels>(message =>
            {
                _operationalContext.Monitor.Info("AskForCloseDataChannels begin");
                try
                {
                    // Closes every running data channel no matter which request opened it.
                    operationalContext.DataChannelsToPuerto.CloseAllRunningDataChannels();
                    return new AnswerForCloseDataChannels();
                }
                catch (Exception ex)
                {
                    _operationalContext.Monitor.ExceptionThrown(ex, "AskForCloseDataChannels fails");
                    throw;
                }
            });
            _baseProtocol.Register<AskSignalStartupSequenceCompleted, AnswerSignalStartupSequenceCompleted>(message =>
            {
                _operationalContext.Monitor.Info("AskSignalStartupSequenceCompleted begin");
                // Pooled connections are cleared before the identification is updated, so
                // connections pooled before the sequence completed are discarded.
                connectionFactory.ClearAllConnectionPools();
                // The ?. guards a null Identification. Without loaded identification JSON, the
                // license number is neither stored nor set on the monitor, but the completion
                // message is still logged.
                if (_context.Connector.Identification?.IdentificationAsJson != null)
                {
                    // The number is converted to its string form and then cast to LicentieNummer.
                    _context.Connector.Identification.LicentieNummer = (LicentieNummer)message.LicentieNummer.ToString();
                    operationalContext.Monitor.SetLicentie(message.LicentieNummer);
                    if (_context.GarreraErp.IsStandaloneByRegistry && _context.Host.IsTerminalServerHosted)
                    {
                        _context.Connector.Identification.WriteIdentificationPlainText();
                    }
                }

                _operationalContext.Monitor.Info($"Startup Sequence Completed for connector {message.LicentieNummer}");
                return new AnswerSignalStartupSequenceCompleted();
            });

            _baseProtocol.Register<AskForFileDownload, AnswerForFileDownload>(frame =>
            {
                // Returns as soon as the task is handed to the task board; the reply carries only
                // the task id the board assigned.
                var task = new DownloadFileTask(frame.Parameters);
                var taskId = operationalContext.TaskBoard.RunTask(task);
                return new AnswerForFileDownload { TaskId = taskId };
            });

            _baseProtocol.Register<AskForAgentInspection, AnswerForAgentInspection>(frame =>
            {
                // HasStopped is always false in this reply. The inspector channel keeps running
                // after the reply is sent.
                operationalContext.InspectorChannels.StartMonitorChannel(frame, operationalContext.MonitorManager);
                return new AnswerForAgentInspection { HasStopped = false };
            });

            _baseProtocol.Register<AskForRemoteGarreraJobExecution, AnswerForRemoteGarreraJobExecution>(frame =>
            {
                // Runs GarreraJob.exe from the ERP install directory synchronously, so the reply
                // is not sent until the process exits.
                using var proc = new Process();
                var pathToGarreraJob = Path.Combine(_context.GarreraErp.GarreraErpInstallDirectory, "GarreraJob.exe");
                proc.StartInfo.FileName = pathToGarreraJob;
                proc.StartInfo.Arguments = frame.Arguments;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.CreateNoWindow = true;
                // UseShellExecute must be false for output redirection to work, and CreateNoWindow
                // keeps the child from opening a console.
                proc.StartInfo.UseShellExecute = false;
                proc.Start();
                // Standard error is read asynchronously while standard output is read to the end
                // on this thread. Reading both pipes synchronously, one after the other, can
                // deadlock when the child fills the pipe not being read.
                var errorsTask = proc.StandardError.ReadToEndAsync();
                var output = proc.StandardOutput.ReadToEnd();
                proc.WaitForExit();
                // By this point the process has exited and standard output is drained, so this
                // waits only for the standard error read to finish.
                var errors = errorsTask.Result;

                return new AnswerForRemoteGarreraJobExecution
                {
                    Output = output, 
                    Errors = errors
                };
            });

            _baseProtocol.Register<AskForRemoteUpdate, AnswerForRemoteUpdate>(frame =>
            {
                // Remote updates are refused on standalone installs hosted on a terminal server.
                if (_context.GarreraErp.IsStandaloneByRegistry && _context.Host.IsTerminalServerHosted)
                {
                    return new AnswerForRemoteUpdate {TaskId = Guid.Empty, Success = false, 
                        Message = "The proxy is running on terminalserver and for standalone"};
                }

                var alreadyRunningTasks = operationalContext.TaskBoard.RunningTasks;
                // The check matches task board entries whose exact runtime type is
                // RemoteUpdateTask; subclasses of it do not match.
                var hasAlreadyRemoteUpdateRunning =
                    alreadyRunningTasks.Any(x => x.Value.GetType() == typeof(RemoteUpdateTask));
                if (hasAlreadyRemoteUpdateRunning)
                {
                    return new AnswerForRemoteUpdate
                    {
                        TaskId = Guid.Empty,
                        Success = false,
                        Message = "The proxy was already running an update process"
                    };
                }

                _operationalContext.Monitor.Info("AskForRemoteUpdate succes");
                var request = new UpdateRequest
                {
                    TargetVersion = frame.Parameters.TargetVersion,
                    UriToDownload = frame.Parameters.UriToDownload,
                };
                // The update is started without being awaited, so Success only means it was
                // started. TaskId is Guid.Empty on every path of this handler.
                _ = _selfUpdater.SelfUpdateAsync(request, CancellationToken.None);
                
                return new AnswerForRemoteUpdate
                {
                    TaskId = Guid.Empty,
                    Success = true
                };
            });
            _baseProtocol.Register<AskForTaskCancellation, AnswerForTaskCancellation>(frame =>
            {
                // Reading Result blocks this handler until the task board reports whether the task
                // was cancelled.
                var result = operationalContext.TaskBoard.TryCancelTaskAsync(frame.TaskId);
                return new AnswerForTaskCancellation {TaskCanceled = result.Result};
            });

            _baseProtocol.Register<AskSetAgentConfigOptions, AnswerSetAgentConfigOptions>(frame =>
            {
                // Changes the reply timeout on the live protocol for the rest of this
                // conversation. A new conversation object starts again from the configured
                // options.
                _baseProtocol.ReplyMustArriveInNumberOfSeconds = frame.ReplyMustArriveInNumberOfSeconds;
                _operationalContext.Monitor.Info($"AskSetAgentConfigOptions ReplyMustArriveInNumberOfSeconds={frame.ReplyMustArriveInNumberOfSeconds}");
                return new AnswerSetAgentConfigOptions();
            });

            // Ping serves as both a heartbeat and a poll: it marks the command channel idle and
            // returns task statuses taken from the task board.
            _baseProtocol.Register<Ping, Pong>(frame =>
            {
                // A value of -1 in Bytes tells the peer that memory information was not requested.
                long totalMem = -1;
                if (frame.MemInfo)
                {
                    // Passing false reads the total without forcing a garbage collection first.
                    totalMem = GC.GetTotalMemory(false);
                }

                // Info of zero or one characters is not logged. For example, "x" is skipped and
                // "ok" is logged.
                if (frame.Info.Length > 1)
                {
                    _operationalContext.Monitor.Info(frame.Info);
                    if (frame.MemInfo)
                    {
                        _operationalContext.Monitor.Info($"Total mem: {totalMem}");
                    }
                }

                _operationalContext.Monitor.CommandChannelIdle();
                // Task statuses travel back on every Pong, so background tasks report through
                // pings rather than through their own frames.
                var statusReports = operationalContext.TaskBoard.GetStatusOfAllRunningTasksAndRemoveThemFromTaskBoard();
                // The echo appends "!", so Info "ok" comes back as "ok!".
                return new Pong
                {
                    Info = frame.Info + "!",
                    Bytes = totalMem,
                    TaskStatusses = statusReports
                };
            });
            _baseProtocol.Register<RunScript, ScriptRunned>(message =>
            {
                // The peer's script is wrapped as a stored-procedure placement command under the
                // name the peer supplied.
                var garreraCommand = new PlaceStoredProcedureCommand
                {
                    Name = message.Name,
                    SqlBody = message.Script
                };

                try
                {
                    // The repository is built inside the try, so connection and login failures
                    // while opening it also become failure replies. Exception types not caught
                    // below propagate, and the failure replies leave ExecutionTime unset.
                    using (var repo = operationalContext.RepositoryFactory.BuildManagementRepoForAdmin(message.Databasenaam, operationalContext.Monitor))
                    {
                        // Taking the write lock for the named administration serialises script
                        // runs against that database.
                        var locker = _administratieLocks.GetAdministrationLocker(message.Databasenaam);
                        locker.EnterWriteLock();
                        PlaceStoredProcedureReply reply;
                        // The stopwatch starts after the lock is taken, so ExecutionTime does not
                        // include time spent waiting for the lock.
                        var stopwatch = Stopwatch.StartNew();
                        try
                        {
                            reply = repo.ExecuteSqlScript(garreraCommand);
                        }
                        finally
                        {
                            // The finally block releases the lock even when the script throws;
                            // without it, later runs on that administration would block forever.
                            stopwatch.Stop();
                            locker.ExitWriteLock();
                        }

                        // Logs the database, script name, outcome and elapsed milliseconds at
                        // verbose level.
                        _operationalContext.Monitor.Verbose($"Dbn [{message.Databasenaam}] Script [{garreraCommand.Name}] {(reply.Succes? "Succes" : "Failed")} Took: {stopwatch.ElapsedMilliseconds}ms");
                        return new ScriptRunned
                        {
                            Succes = reply.Succes,
                            Info = reply.SerialResult,
                            ExceptionMessage = reply.ExceptionMessage,
                            NativeError = reply.NativeError,
                            ExecutionTime = stopwatch.Elapsed
                        };
                    }
                }
                catch (GarreraDatabaseServerInaccessableException aex)
                {
                    return new ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = aex.Message
                    };
                }
                catch (GarreraDatabaseServerInvalidLoginException iex)
                {
                    return new ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = iex.Message
                    };
                }
                catch (SybaseException ex)
                {
                    return new ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = ex.Message
                    };
                }
                catch (ProxyGeneralException ppex)
                {
                    return new ScriptRunned
                    {
                        Succes = false,
                        Info = "Updaten mislukt " + message.Name,
                        ExceptionMessage = ppex.Message
                    };
                }
            });
            // Uses the same locking and timing pattern as RunScript, but the whole set runs in a
            // single transactional call.
            _baseProtocol.Register<RunScripts, ScriptsRunned>(message =>
            {
                try
                {
                    using (var repo =
                        operationalContext.RepositoryFactory.BuildManagementRepoForAdmin(message.Databasenaam, operationalContext.Monitor))
                    {
                        var garreraCommand = new PlaceStoredProcedureCommands
                        {
                            Name = message.SetsName,
                            SqlScripts = message.ScriptsToRun
                        };

                        var locker = _administratieLocks.GetAdministrationLocker(message.Databasenaam);
                        locker.EnterWriteLock();
                        PlaceStoredProcedureReplies result;
                        var stopwatch = Stopwatch.StartNew();
                        try
                        {
                            result = repo.ExecuteSqlScriptsTransactional(garreraCommand);
                        }
                        finally
                        {
                            stopwatch.Stop();
                            locker.ExitWriteLock();
                        }

                        // FailedDueScriptErrors is true only when the scripts themselves failed.
                        // The catch paths set it false to mark connection or proxy failures
                        // instead.
                        return new ScriptsRunned
                        {
                            Scripts = result.Results,
                            Success = result.ExecutedSuccessfully,
                            ExecutionTimeOfAllScripts = stopwatch.Elapsed,
                            FailedDueScriptErrors = !result.ExecutedSuccessfully
                        };
                    }
                }
                catch (GarreraDatabaseServerInaccessableException aex)
                {
                    // A connection failure is reported with a message saying no database
                    // connection could be made, and no script results are included.
                    return new ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", kan geen verbinding met database maken",
                        ExceptionMessage = aex.Message,
                        FailedDueScriptErrors = false
                    };
                }
                catch (GarreraDatabaseServerInvalidLoginException iex)
                {
                    return new ScriptsRunned
                    {
                        Success = false, Info = "Updaten mislukt " + message.SetsName + ", kan geen verbinding met database maken",
                        ExceptionMessage = iex.Message,
                        FailedDueScriptErrors = false
                    };
                }
                catch (SybaseException ex)
                {
                    return new ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", SybaseException occured",
                        ExceptionMessage = ex.Message,
                        FailedDueScriptErrors = false
                    };
                }
                catch (ProxyGeneralException ppex)
                {
                    return new ScriptsRunned
                    {
                        Success = false,
                        Info = "Updaten mislukt " + message.SetsName + ", ProxyGeneralException occured",
                        ExceptionMessage = ppex.Message,
                        FailedDueScriptErrors = false
                    };
                }
            });
            _baseProtocol.Register<CallStoredProcedure, ResponseFromStoredProcedure>(message =>
            {
                // The parameters are copied into proxy parameter objects one by one, and the
                // result set shape comes from ResultsetType.
                var storedProcCommand = new CallStoredProcedureCommand
                {
                    Name = message.Name,
                    Parameters = message.Parameters.Select(p => new ProxyStoredProcParam {Name = p.Name, Value = p.Value})
                        .ToList(),
                    Result = message.ResultsetType
                };

                var response = new ResponseFromStoredProcedure();
                try
                {
                    // RunAsDba chooses DBA impersonation; otherwise the procedure runs as the
                    // user.
                    using (var repo = operationalContext.RepositoryFactory
                        .BuildStoredProcCaller(message.Databasenaam, operationalContext.Monitor,
                            message.RunAsDba ? Impersonate.AsDba : Impersonate.AsUser))
                    {
                        response.SerialResult = repo.CallStoredProc(storedProcCommand);
                        response.Succes = true;
                        return response;
                    }
                }
                catch (Sap.Data.SQLAnywhere.SAException sqlEx)
                {
                    // Every failure becomes a reply. An SAException adds the native error, the
                    // full exception text and the type name; other exceptions carry only their
                    // message.
                    return new ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = sqlEx.Message,
                        NativeError = sqlEx.NativeError,
                        ExceptionThrown = sqlEx.ToString(),
                        ExceptionThrownTypeName = sqlEx.GetType().Name
                    };
                }
                catch (GarreraDatabaseServerInaccessableException aex)
                {
                    return new ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = aex.Message
                    };
                }
                catch (ProxyGeneralException ppex)
                {
                    return new ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = ppex.Message
                    };
                }

                catch (Exception ex)
                {
                    return new ResponseFromStoredProcedure
                    {
                        Succes = false,
                        ExceptionMessage = ex.Message
                    };
                }
            });

            // Throws on purpose with the peer's text, which exercises the protocol's handling of a
            // failing handler.
            _baseProtocol.Register<SimulateException, AnswerSucces>(message => { throw new Exception(message.Melding); });
        }

        /// <summary>
        /// Must be called once after construction. It connects with the linked token and then runs
        /// the protocol until that ends.
        /// </summary>
        public async Task ListenAsync()
        {
            try
            {
                // The upgrade request carries the bearer header set in the constructor.
                await _ws.ConnectAsync(_endpoint, _baseProtocol.CancellationToken);

                await _baseProtocol.Listen();
            }
            catch (OperationCanceledException) when (_bocasConversationCts.IsCancellationRequested)
            {
                // Ignore
            }
            catch (TaskTimedOutException ex )
            {
                // A reply timeout is logged and converted into a retry request for the caller.
                _operationalContext.Monitor.Warning("Websocket conversatie timed-out in ProxyTalksToBocas.");
                throw new ProxyRetryException("Retrying connector", ex);
            }
            catch (SocketNotOpenException)
            {
                throw;
            }
            catch (WebSocketException ex)
            {
                // WebSocketException is logged with an empty message and then rethrown unchanged.
                _operationalContext.Monitor.ExceptionThrown(ex, string.Empty);
                throw;
            }
            catch (Exception)
            {
                throw;
            }
            
            // Reached when Listen returns, or after the filtered OperationCanceledException above.
            // A cancelled conversation source becomes ProxyRetryException. An agent stop alone
            // returns normally here, or, if it caused an exception, that exception was rethrown by
            // the last catch.
            if (_bocasConversationCts.IsCancellationRequested)
            {
                throw new ProxyRetryException("Retrying connector");
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // When disposing is false, the socket is left alone and only the flag is set.
                if (disposing)
                {
                    _ws.Dispose();
                }
                
                disposedValue = true;
            }
        }

        /// <summary>
        /// This is an explicit interface implementation, so callers have to dispose through
        /// IDisposable, for example with a using statement.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(disposing: true);
        }

        /// <summary>
        /// The delegate takes the first three constructor parameters; the remaining dependencies
        /// are not part of its signature.
        /// </summary>
        public delegate ProxyTalksToBocas Factory(string host,
            CancellationToken agentStopRequestedCancellationToken,
            string authenticationToken);
    }
}
