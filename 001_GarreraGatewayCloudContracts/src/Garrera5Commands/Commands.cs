/*
 * Declares the request and reply contracts used by the agent's command handlers. They cover
 * stored-procedure calls and queries, placing stored procedures or script batches, fetching a
 * procedure's parameters, jobs, telemetry uploads, archive files, moving and transferring files,
 * pinging and file content. Replies that report timings derive from ReplyBase with a matching
 * ConnectorStatistics subclass, for example CallStoredProcedureReply with
 * CallStoredProcedureHandlerStatistics and GarreraJobReply with GarreraJobStatistics. The classes
 * hold data only and declare no methods.
 */
using System;
using System.Collections.Generic;
using CloudContracts.Garrera5Commands;
using Newtonsoft.Json.Linq;

namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    /// <summary>
    /// Empty base shared by the per-handler statistics classes below; it adds no members of its
    /// own.
    /// </summary>
    public class ConnectorStatistics
    {
    }

    /// <summary>
    /// Each TimeSpan holds the duration of one step of a stored-procedure call, from opening
    /// connections and taking read locks to running the procedure; a TimeSpan left unset stays
    /// zero.
    /// </summary>
    public class CallStoredProcedureHandlerStatistics : ConnectorStatistics
    {
        public TimeSpan OpenConnectionQSysteemTime { get; set; }
        public TimeSpan GetReadLockQSysteemTime { get; set; }
        public TimeSpan ReadAdminInfoSPTime { get; set; }
        public TimeSpan GetReadLockAdminTime { get; set; }
        public TimeSpan OpenConnectionAdminTime { get; set; }
        public TimeSpan GetSatifiesRightsTime { get; set; }
        public TimeSpan ExecuteSpOnAdminTime { get; set; }
        /// <summary>
        /// Starts as an empty list, so output statistics can be appended per procedure without a
        /// null check.
        /// </summary>
        public List<CallStoredProcedureHandlerStatisticsOutputStatistics> StoredProcedureOutputStatistics { get; set; } = new List<CallStoredProcedureHandlerStatisticsOutputStatistics>();
    }

    public class CallStoredProcedureHandlerStatisticsOutputStatistics
    {
        public string StoredProcedureName { get; set; }
        /// <summary>
        /// Holds row counts keyed by result-set name; it has no initializer, so it is null until
        /// assigned.
        /// </summary>
        public Dictionary<string, long> NumberOfRowsByResultSet { get; set; }
        public bool MoreResultSetsDetected { get; set; }
    }

    public class GarreraJobStatistics : ConnectorStatistics
    {
        /// <summary>
        /// The nested stats object is created together with the outer statistics object, so
        /// HandlerStats is not null on a fresh instance.
        /// </summary>
        public JobHandlerStats HandlerStats { get; set; } = new JobHandlerStats();

        public class JobHandlerStats
        {
            public TimeSpan Job_TimeToExecute { get; set; }
        }
    }

    public class GarreraTelemetryStatistics : ConnectorStatistics
    {
        public TelemetryHandlerStats HandlerStats { get; set; } = new TelemetryHandlerStats();

        public class TelemetryHandlerStats
        {
            public TimeSpan Telemetry_TimeToExecute { get; set; }
            /// <summary>
            /// Files are counted as a uint and bytes as a long, so the byte total can exceed the
            /// roughly 4 GiB range a uint would allow.
            /// </summary>
            public uint Telemetry_FilesUploaded { get; set; }
            public long Telemetry_BytesUploaded { get; set; }
        }
    }

    public class MoveFileStatistics : ConnectorStatistics
    {
        public MoveFileHandlerStats HandlerStats { get; set; } = new MoveFileHandlerStats();

        public class MoveFileHandlerStats
        {
            public TimeSpan FileMoveToOtherLocationTime { get; set; }
        }
    }

    public class TransferFileStatistics : ConnectorStatistics
    {
        public TransferFileHandlerStats HandlerStats { get; set; } = new TransferFileHandlerStats();

        public class TransferFileHandlerStats
        {
            public TimeSpan FileDownloadTime { get; set; }
        }
    }

    public class CallStoredProcedureReply : ReplyBase<CallStoredProcedureHandlerStatistics>
    {
        public JObject SerialResult { get; set; }
        public string Melding { get; set; }
        public int ErrorCode { get; set; }
        public int AccessBlockageCode { get; set; }
    }

    public class PlaceStoredProcedureCommand
    {
        public string Name { get; set; }
        public string SqlBody { get; set; }
    }

    public class PlaceStoredProcedureReply
    {
        public string Name { get; set; }
        public bool Succes { get; set; }
        public string ExceptionMessage { get; set; }
        public int NativeError { get; set; }
        public string SerialResult { get; set; }
    }

    public class PlaceStoredProcedureCommands
    {
        public string Name { get; set; }
        /// <summary>
        /// Holds the scripts of one named batch; the list starts empty.
        /// </summary>
        public List<NamedScript> SqlScripts { get; set; } = new List<NamedScript>();
    }

    public class PlaceStoredProcedureReplies
    {
        /// <summary>
        /// Pre-sizes Results for the expected number of script results, and the list can still grow
        /// past that size. For example, capacity 3 reserves room for three NamedScriptResult
        /// entries. A negative capacity throws ArgumentOutOfRangeException from the List
        /// constructor.
        /// </summary>
        public PlaceStoredProcedureReplies(int capacity)
        {
            Results = new List<NamedScriptResult>(capacity);
        }

        public List<NamedScriptResult> Results { get; set; }
        /// <summary>
        /// Set separately from Results; the class does not derive it from the entries.
        /// </summary>
        public bool ExecutedSuccessfully { get; set; }
    }

    public class NamedScript
    {
        public string Body { get; set; }
        public string FullResourceName { get; set; }
        public string SourceName { get; set; }
    }

    /// <summary>
    /// Base of a per-script outcome, either a NamedScriptSuccessResult or a NamedScriptFailedResult
    /// with a FailureMessage, so readers of Results tell the outcome apart by runtime type.
    /// </summary>
    public class NamedScriptResult
    {
        public string FullResourceName { get; set; }
        public string SourceName { get; set; }
    }

    public class NamedScriptSuccessResult : NamedScriptResult
    {
    }

    public class NamedScriptFailedResult : NamedScriptResult
    {
        public string FailureMessage { get; set; }
    }

    public class FetchParametersFromStoredProcedureCommand
    {
        public string Name { get; set; }
    }

    public class FetchParametersFromStoredProcedureReply
    {
        public bool Succes { get; set; }
        public string Name { get; set; }
        public string ExceptionMessage { get; set; }
        public int NativeError { get; set; }
        /// <summary>
        /// Has no initializer, so Parameters is null until assigned.
        /// </summary>
        public List<SaStoredProcParamDescriptor> Parameters { get; set; }

        public class SaStoredProcParamDescriptor
        {
            public string ParameterName { get; set; }
            public string SADbType { get; set; }
            public string DbType { get; set; }
            /// <summary>
            /// Precision and Scale are bytes, so each lies between 0 and 255.
            /// </summary>
            public byte Precision { get; set; }
            public byte Scale { get; set; }
            public int Size { get; set; }
            public string ClrType { get; set; }
            public string FullClrTypeName { get; set; }
        }
    }

    public class GarreraJobCommand
    {
        public string Arguments { get; set; }
    }

    public class GarreraJobReply : ReplyBase<GarreraJobStatistics>
    {
        public string Output { get; set; }
        public string Errors { get; set; }
    }

    public class GarreraTelemetryCommand
    {
        public string StorageEndPoint { get; set; }
        public string StorageAccountName { get; set; }
        public string StorageAccountKey { get; set; }
        public string StorageContainerName { get; set; }
        /// <summary>
        /// MaximumKb is unsigned, so it cannot be negative; DeleteFiles is nullable, so a command
        /// can leave deletion unspecified.
        /// </summary>
        public uint MaximumKb { get; set; }
        public bool? DeleteFiles { get; set; }
    }

    public class GarreraTelemetryReply : ReplyBase<GarreraTelemetryStatistics>
    {
        public string LastFilename { get; set; }
        public uint FileCount { get; set; }
        public long ByteCount { get; set; }
        public string FileSize { get; set; }
        public string Duration { get; set; }
        public string Errors { get; set; }
    }

    public class GetDigitaalArchiefCommand
    {
        public string AdminCode { get; set; }
        public int DigitaalArchiefId { get; set; }
    }

    public class GetDigitaalArchiefReply
    {
        public bool ExecutedSuccessfully { get; set; }
        public string ReasonFailed { get; set; }
        public int DigitaalArchiefId { get; set; }
        /// <summary>
        /// The reply has room for the file as bytes and for a local path; TotalFileSize is a long,
        /// so sizes beyond the int range of about 2 GiB fit.
        /// </summary>
        public byte[] FileInBytes { get; set; }
        public long TotalFileSize { get; set; }
        public string LocalPathOfFile { get; set; }
        public string FileName { get; set; }
    }

    public class MoveFileOnProxyCommand
    {
        public string FileToMove { get; set; }
        public string TargetLocationForFile { get; set; }
        /// <summary>
        /// This is an int rather than an enum, so the value travels as a plain number in the
        /// payload.
        /// </summary>
        public int ActionWhenTargetLocationAlreadyExists { get; set; }
    }

    public class MoveFileOnProxyCommandReply : ReplyBase<MoveFileStatistics>
    {
        public bool FileWasSuccessfullyCopied { get; set; }
        public string FileNotCopiedReason { get; set; }
        public string LocationOfFile { get; set; }
    }

    public class TransferFileCommand
    {
        public string FileToTransfer { get; set; }
        public string DestinationPath { get; set; }
    }

    public class TransferFileCommandReply : ReplyBase<TransferFileStatistics>
    {
        public string LocalPathOfFile { get; set; }
    }

    public class PingCommand
    {
    }

    public class PingReply
    {
        public string GarreraServerName { get; set; }
        public string ProxyServerName { get; set; }
        public string ProxyPublishVersion { get; set; }
        public string InformationalAssemblyVersion { get; set; }
        public Guid UIdProxy { get; set; }
        public bool IsOnline { get; set; }
    }

    public class FileContentResponse
    {
        public string Status { get; set; }
        public string DownloadId { get; set; }
        public string ExpiresOn { get; set; }
        public long SizeInBytes { get; set; }
        /// <summary>
        /// Holds the content as a Base64 string; ExpiresOn is text rather than a date type, so any
        /// parsing happens in the reader.
        /// </summary>
        public string Base64 { get; set; }
    }
}
