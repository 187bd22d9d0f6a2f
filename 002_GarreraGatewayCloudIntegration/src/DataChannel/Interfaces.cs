/*
 * Declares the contracts on both ends of the agent's channels. IPuertoDatachannel covers calls to
 * Puerto. There is one handler interface per command kind, each turning a command, plus a context
 * where a database is involved, into a reply task. On the inspector side, IAgentInspector reads
 * and writes InspectorSettings and IAgentLogger receives InspectorItem entries tagged with a
 * LogArea. IInspectorAgentHandler sits in its own namespace.
 */
using System.Threading.Tasks;
using Garrera.Gateway.CloudContracts.Garrera5Commands;

namespace Garrera.Gateway.CloudIntegration.DataChannel.Interfaces
{
    /// <summary>
    /// What the agent calls on Puerto over a data channel.
    /// </summary>
    public interface IPuertoDatachannel
    {
        Task SayHello(AgentCapabilities capabilities);
        Task<FileContentLimits> GetFileContentLimits();
        /// <summary>
        /// Takes the licence number as a plain string, together with a download id and file name,
        /// and returns the upload address as a string.
        /// </summary>
        Task<string> GetFileUploadSasUrl(string licenseNr, string downloadId, string filename);
    }

    public interface IStoredProcedureHandler
    {
        /// <summary>
        /// Both methods take the same command and context; the command's CallGroup fields describe
        /// either a stored procedure or a query.
        /// </summary>
        Task<CallStoredProcedureReply> CallStoredProcedure(CallStoredProcedureCommand command, CallDatabaseContext context);
        Task<CallStoredProcedureReply> ExecuteQuery(CallStoredProcedureCommand command, CallDatabaseContext context);
    }

    public interface IGarreraJobHandler
    {
        Task<GarreraJobReply> CallGarreraJob(GarreraJobCommand command);
    }

    public interface IGarreraTelemetryHandler
    {
        Task<GarreraTelemetryReply> CallGarreraTelemetry(GarreraTelemetryCommand command);
    }

    public interface IPingConnectorHandler
    {
        Task<PingReply> PingConnector(PingCommand cmd);
    }

    public interface IPlaceStoredProcedureHandler
    {
        /// <summary>
        /// Placing a procedure and fetching its parameters each carry only a database name in their
        /// context, while the stored-procedure context adds a user.
        /// </summary>
        Task<PlaceStoredProcedureReply> PlaceStoredProcedure(PlaceStoredProcedureCommand cmd, PlaceStoredProcedureContext context);
    }

    public interface IFetchParametersFromStoredProcedureHandler
    {
        Task<FetchParametersFromStoredProcedureReply> FetchParametersFromStoredProcedure(FetchParametersFromStoredProcedureCommand cmd, FetchParametersFromStoredProcedureContext context);
    }

    public interface IFilesHandler
    {
        Task<MoveFileOnProxyCommandReply> MoveFile(MoveFileOnProxyCommand cmd);
        Task<TransferFileCommandReply> TransferFile(TransferFileCommand cmd);
    }

    public interface IDigitaalArchiefHandler
    {
        Task<GetDigitaalArchiefReply> GetDigitaalArchiefFile(GetDigitaalArchiefCommand cmd);
    }

    /// <summary>
    /// What an inspector may ask of the agent's monitor.
    /// </summary>
    public interface IAgentInspector
    {
        Task SetInspectorSettings(InspectorSettings settings);
        Task<InspectorSettings> GetInspectorSettings();
    }

    /// <summary>
    /// What the agent calls on the inspector to hand it monitor output.
    /// </summary>
    public interface IAgentLogger
    {
        Task Info(InspectorItem item);
    }

    public enum LogArea
    {
        Info,
        Error,
        Verbose,
        Critical,
        Warning,
        DataFlow
    }

    /// <summary>
    /// One line of monitor output and the category it was logged under.
    /// </summary>
    public class InspectorItem
    {
        public string Text { get; set; }
        public LogArea LogArea { get; set; }
    }

    /// <summary>
    /// One switch per output category, with the same eight names as the flags on
    /// ISpecificProxyMonitor.
    /// </summary>
    public class InspectorSettings
    {
        public bool LogInfo { get; set; }
        public bool LogError { get; set; }
        public bool LogVerbose { get; set; }
        public bool LogCritical { get; set; }
        public bool LogWarning { get; set; }
        public bool LogDependency { get; set; }
        public bool LogRequest { get; set; }
        public bool LogPerformanceCounter { get; set; }
    }
}

namespace Garrera.Gateway.CloudIntegration.InspectorChannel
{
    public interface IInspectorAgentHandler
    {
        Task WriteToMonitor(string message);
        Task StopInspecting();
    }
}
