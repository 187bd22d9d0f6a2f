/*
 * Groups the messages exchanged over a socket connection as nested, behaviour-free classes, mostly
 * in pairs such as Ask…/Answer…, Set…/…Response, Ping/Pong, RunScript/ScriptRunned and
 * CallStoredProcedure/ResponseFromStoredProcedure. Their wire shape comes from Json.NET defaults
 * plus the few attributes placed on individual properties. Empty classes still mean something,
 * because HeadOfMessage carries the full type name and byte size of each message, and the receiver
 * uses that name to pick the class to build. AnswerException reports a remote failure together
 * with the request and result type names it concerns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Garrera.Gateway.CloudContracts.BocasCommands;
using Garrera.Gateway.CloudContracts.Exceptions;
using Garrera.Gateway.CloudContracts.Garrera5Commands;
using Garrera.Gateway.CloudContracts.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Garrera.Gateway.CloudContracts
{
    // ReSharper disable once InconsistentNaming
    public class SocketFrames
    {
        /// <summary>
        /// Carries no data: this request is identified by its type alone, as are the other empty
        /// classes here.
        /// </summary>
        public class AskForProxyVersion { }

        public class AnswerForProxyVersion
        {
            public string ProxyPublishVersion { get; set; }
            public string ExeFileVersionInfo { get; set; }
            public string ProxyEntryAssemblyVersion { get; set; }
            public string MachineName { get; set; }
            public string ProxyInformationalVersion { get; set; }
            public bool? ConnectorRunningAsService { get; set; }
            public Guid UIdProxy { get; set; }
            /// <summary>
            /// With DefaultValue(true) and Populate, Json.NET sets AutomaticUpdate to true when the
            /// incoming JSON lacks the property. A plain bool would otherwise default to false.
            /// </summary>
            [System.ComponentModel.DefaultValue(true)]
            [JsonProperty(DefaultValueHandling =DefaultValueHandling.Populate)]
            public bool AutomaticUpdate { get; set; }
            /// <summary>
            /// Populate without a DefaultValue attribute leaves the null default of bool? when the
            /// property is absent.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
            public bool? StandAlone { get; set; }
            /// <summary>
            /// Likewise an absent SessionName stays null.
            /// </summary>
            [JsonProperty(DefaultValueHandling = DefaultValueHandling.Populate)]
            public string SessionName { get; set; }
            public DateTime AgentBootedAtUnc { get; set; }
            public bool AgentAcceptsConfigCommand { get; set; }
            public UpdateStrategy UpdateStrategy { get; set; }
        }

        /// <summary>
        /// Frames for identification, contains all data xml, and biztalk settings
        /// </summary>
        public class AskForConnectorIdentification { }

        public class AnswerForConnectorIdentification
        {
            /// <summary>
            /// Identification as jtoken
            /// </summary>
            // ReSharper disable once InconsistentNaming
            public JObject Identification { get; set; }

            public string ActualFingerprint { get; set; }

            /// <summary>
            /// Are we able to successfully read the identification?
            /// </summary>
            public bool IdentificationSuccessFullyRead { get; set; }
            /// <summary>
            /// Where we are able to read the identification from?
            /// </summary>
            public string LocalPathToJwtIdentificationFile { get; set; }
            public string IdentificationReadError { get; set; }
        }

        public class SetConnectorIdentification
        {
            public JObject Identification { get; set; }
            public string Jwt { get; set; }
            public string Json { get; set; }
        }

        public class SetConnectorIdentificationResponse { }

        public class SetJwtPublicKey
        {
            public string PublicKey { get; set; }
        }

        public class SetJwtPublicKeyResponse { }

        public class AskForProxyConfig { }

        public class AskSetAgentConfigOptions
        {
            public int ReplyMustArriveInNumberOfSeconds { get; set; }
        }

        public class AnswerSetAgentConfigOptions { }

        public class AnswerForProxyConfig
        {
            public bool ProxyUsesCustomConfiguration { get; set; }
            /// <summary>
            /// Json.NET writes each KeyValuePair as an object with Key and Value members. Unlike
            /// the dictionaries below, this keeps order and allows duplicate keys.
            /// </summary>
            public IEnumerable<KeyValuePair<string, string>> CustomConfiguration { get; set; }
            /// <summary>
            /// NullValueHandling.Ignore omits the property when the dictionary is null and skips an
            /// incoming null, which leaves it null.
            /// </summary>
            [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
            public IDictionary<string, string> Garrera5RegistrySettings { get; set; }
            /// <summary>
            /// Initialised empty so a new instance never starts with a null Config. With default
            /// settings, Json.NET adds incoming entries into this existing dictionary instead of
            /// replacing it.
            /// </summary>
            public IDictionary<string, string> Config { get; set; } = new Dictionary<string, string>();
        }

        public class AskForGarreraInstallation
        {
            public string Garrera5DBServiceName { get; set; }
        }

        public class AnswerForGarreraInstallation
        {
            public string GarreraInstallDirectory { get; set; }

            public string GarreraBuild { get; set; }

            public string GarreraServerName { get; set; }
            public bool? Garrera5DBServiceRunning { get; set; }
        }

        public class AskForGarreraInfo
        {
            public string UserId { get; set; }
            public string AccessCode { get; set; }
        }

        public class AnswerForGarreraInfo
        {
            public Dictionary<string, string> Info { get; set; }

            public string SQLAnywhereDllVersion { get; set; }
        }

        public class AskForLicentie
        {
            public string Vector { get; set; }

            public string UserId { get; set; }

            public string AccessCode { get; set; }
        }

        public class AskForShowMessageConnector
        {
            public string Message { get; set; }
        }

        public class AnswerForShowMessageConnector { }

        public class AnswerForLicentie
        {
            /// <summary>
            /// Json.NET sends byte arrays as base64 strings.
            /// </summary>
            public byte[] LicBytes { get; set; }

            public bool Success { get; set; }

            public GarreraLicenseNotRetrievedReasons ReasonFailed { get; set; }

            public string BulkLNr { get; set; }
        }

        public class AskToPutLicentie
        {
            public string Vector { get; set; }

            public string UserId { get; set; }

            public string AccessCode { get; set; }

            /// <summary>
            /// Also travels as base64, as in AnswerForLicentie.
            /// </summary>
            public byte[] LicBytes { get; set; }
        }

        public class AnswerForToPutLicentie { }

        /// <summary>
        /// Holds five name and password pairs, for system and administration database accounts,
        /// plus a pool timeout in milliseconds.
        /// </summary>
        public class SetAccess
        {
            public string SysteemDba { get; set; }
            public string SysteemDbaPwd { get; set; }
            public string SysteemUser { get; set; }
            public string SysteemUserPwd { get; set; }
            public string AdminDba { get; set; }
            public string AdminDbaPwd { get; set; }
            public string AdminUser { get; set; }
            public string AdminUserPwd { get; set; }
            public string AdminWebServiceUser { get; set; }
            public string AdminWebServiceUserPwd { get; set; }

            public int ClearPoolTimeout { get; set; }
            /// <summary>
            /// JsonIgnore keeps the derived TimeSpan out of the JSON, so only the millisecond count
            /// travels. For example, 2500 reads back as 2.5 seconds.
            /// </summary>
            [JsonIgnore]
            public TimeSpan ClearPoolTimeoutTimeSpan => TimeSpan.FromMilliseconds(ClearPoolTimeout);
            public string AuthenticationString { get; set; }
        }

        public class AnswerSetAccess { }

        public class AskSignalStartupSequenceCompleted
        {
            public LicentieNummer LicentieNummer { get; set; }
        }

        public class AnswerSignalStartupSequenceCompleted { }

        public class AskForGarreraUid { }

        public class AnswerForGarreraUid
        {
            public Guid UidGarreraInstallatie { get; set; }
        }

        public class AskForAdmins
        {
            public string UserId { get; set; }
            public string AccessCode { get; set; }
        }

        public class AnswerForAdmins
        {
            public List<AdminDescriptor> Administraties { get; set; }
        }

        public class AskForApiSetHashes
        {

        }

        public class AskForGarreraInfoAdmin
        {
            public AdminDescriptor Admin { get; set; }
            public string UserId { get; set; }
            public string AccessCode { get; set; }
        }

        public class AnswerForGarreraInfoAdmin
        {
            public AdminDescriptor Admin { get; set; }
        }

        public class AskForCloseDataChannels { }

        public class AnswerForCloseDataChannels
        {
        }

        /// <summary>
        /// Each PuertoInstance bundles a connect URI, a System.Net.Cookie and an access token for
        /// one connection. Json.NET fills the IEnumerable with a List when deserializing.
        /// </summary>
        public class AskForOpenDataChannel
        {
            public class PuertoInstance
            {
                public Uri ConnectUri { get; set; }

                public System.Net.Cookie ARRCookie { get; set; }

                public string AccessToken { get; set; }
            }

            public IEnumerable<PuertoInstance> ConnectionsToOpen { get; set; }
        }

        public class AnswerForOpenDataChannel { }

        public class RunScript
        {
            public string Databasenaam { get; set; }
            public string Name { get; set; }
            public string Script { get; set; }
        }

        /// <summary>
        /// Result of one script run. Json.NET writes the TimeSpan in its standard text form, such
        /// as 00:00:01.5000000.
        /// </summary>
        public class ScriptRunned
        {
            public string Info { get; set; }
            public string ExceptionMessage { get; set; }

            public int NativeError { get; set; }

            public bool Succes { get; set; }

            public TimeSpan ExecutionTime { get; set; }
        }

        /// <summary>
        /// Response fro Run Scripts
        /// </summary>
        [JsonObject]
        public class ScriptsRunned
        {

            public TimeSpan ExecutionTimeOfAllScripts { get; set; }

            /// <summary>
            /// ItemTypeNameHandling.Objects writes a $type entry for each item, so the receiver
            /// rebuilds the runtime type of every NamedScriptResult, subclasses included. Both ends
            /// need matching types for those names to resolve.
            /// </summary>
            [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Objects)]
            public List<NamedScriptResult> Scripts { get; set; }

            public bool Success { get; set; }

            public bool FailedDueScriptErrors { get; set; }

            public string Info { get; set; }

            public string ExceptionMessage { get; set; }
        }

        /// <summary>
        /// Batch form of RunScript: a single database name shared by every script in ScriptsToRun.
        /// </summary>
        public class RunScripts
        {
            public string Databasenaam { get; set; }
            public string SetsName { get; set; }
            public List<NamedScript> ScriptsToRun { get; set; }
        }

        /// <summary>
        /// Parameters starts as an empty list, so a call without parameters can be sent as is.
        /// Every value, whatever its database type, is carried as a string.
        /// </summary>
        public class CallStoredProcedure
        {
            public class SpParam
            {
                public string Name { get; set; }
                public string Value { get; set; }
            }

            public bool RunAsDba { get; set; }
            public string Databasenaam { get; set; }
            public string Name { get; set; }
            public ResultType ResultsetType { get; set; }
            public List<SpParam> Parameters { get; set; } = new List<SpParam>();
        }

        public class ResponseFromStoredProcedure
        {
            public string SerialResult { get; set; }
            public string ExceptionMessage { get; set; }

            public int NativeError { get; set; }

            public bool Succes { get; set; }

            public string ExceptionThrown { get; set; }
            public string ExceptionThrownTypeName { get; set; }
        }

        public class AskForFileDownload
        {
            /// <summary>
            /// FileDownloadParameters holds a source Uri, a target location and a target version.
            /// </summary>
            public TaskFrames.FileDownloadParameters Parameters { get; set; }

        }

        public class AnswerForFileDownload
        {
            /// <summary>
            /// Only a Guid task id comes back. AskForTaskCancellation takes a Guid of the same
            /// kind, and Pong.TaskStatusses is keyed by Guid.
            /// </summary>
            public Guid TaskId { get; set; }
        }

        public class AskForAgentInspection
        {
            public Uri ConnectUri { get; set; }

            public System.Net.Cookie ARRCookie { get; set; }

            public string AccessToken { get; set; }

            /// <summary>
            /// StopProxyParameters holds the InfiniteTime and ForceStop flags, plus SpecifiedTime
            /// with DateTimeSilence.
            /// </summary>
            public TaskFrames.StopProxyParameters Parameters { get; set; }
        }

        public class AnswerForAgentInspection
        {
            public bool HasStopped { get; set; }
            public string FailureMessage { get; set; }
        }

        public class AskForRemoteGarreraJobExecution
        {
            public string Arguments { get; set; }
        }

        public class AnswerForRemoteGarreraJobExecution
        {
            public string Output { get; set; }
            public string Errors { get; set; }
        }


        public class AskForRemoteUpdate
        {
            public TaskFrames.FileDownloadParameters Parameters { get; set; }
        }

        public class AnswerForRemoteUpdate
        {
            public Guid TaskId { get; set; }

            public bool Success { get; set; }

            public string Message { get; set; }
        }

        public class AskForTaskCancellation
        {
            public Guid TaskId { get; set; }
        }

        public class AnswerForTaskCancellation
        {
            public bool TaskCanceled { get; set; }
        }

        public class AskForClearAllConnectionPools { }

        public class AnswerForClearAllConnectionPools { }

        public class Ping
        {
            public string Info { get; set; }

            public bool MemInfo { get; set; }
        }

        public class Pong
        {
            public string Info { get; set; }
            public long Bytes { get; set; }

            /// <summary>
            /// ProxyTaskProgress is abstract, so each value needs the $type entry written by
            /// ItemTypeNameHandling.Objects for Json.NET to create the concrete subclass, such as
            /// FileDownloadProgress. Without it, the values cannot be instantiated. The subclasses
            /// lack a parameterless constructor, so Json.NET matches the TaskTypeName property to
            /// their taskTypeName parameter by name. Guid keys travel as strings.
            /// </summary>
            [JsonProperty(ItemTypeNameHandling = TypeNameHandling.Objects)]
            public Dictionary<Guid, ProxyTaskProgress> TaskStatusses { get; set; }
        }

        /// <summary>
        /// For testing wether a exception behaves compatible OnServer onClient
        /// </summary>
        public class SimulateException
        {
            public string Melding { get; set; }
        }

        public class AnswerException
        {
            /// <summary>
            /// For understanding what exception response we are handling
            /// </summary>
            public string RequestTypeName { get; set; }

            /// <summary>
            /// For understanding what exception response we are handling
            /// </summary>
            public string ResultTypeName { get; set; }

            public string RemoteExceptionMessage { get; set; }

            /// <summary>
            /// For serializing a complete exception with stacktrace
            /// </summary>
            public string SerializedException { get; set; }
        }

        public class AnswerSucces { }

        /// <summary>
        /// The message being transferred over the socket
        /// </summary>
        public class HeadOfMessage
        {
            /// <summary>
            /// The message type contains the full type of the c# class  to be serialized/deserialized.
            /// Otherwise the receiver does not know what to convert the received message to
            /// </summary>
            public string MessageType { get; set; }

            /// <summary>
            /// The number of bytes being transfered
            /// </summary>
            public int MessageSize { get; set; }
        }
    }
}
