using System;

namespace Garrera.Gateway.CloudContracts
{
    /// <summary>
    /// Groups task parameter and progress types. Each progress class supplies its own ToString
    /// text.
    /// </summary>
    public class TaskFrames
    {
        /// <summary>
        /// Base type for task parameters
        /// </summary>
        public abstract class TaskParameters
        {
            /// <summary>
            /// Protected, so only derived parameter types can be created.
            /// </summary>
            protected TaskParameters()
            {

            }
        }

        /// <summary>
        /// Task progress for file download
        /// </summary>
        public class FileDownloadProgress : ProxyTaskProgress
        {
            public FileDownloadProgress(string taskTypeName) : base(taskTypeName)
            {
            }

            /// <summary>
            /// Overriding with an auto-property gives this class its own backing field, so the base
            /// accessor is not used for these instances.
            /// </summary>
            public override int PercentageFinished { get; set; }

            public override string ToString()
            {
                // Produces text such as "Status: Running, 40% finished".
                return string.Format("Status: {0}, {1}% finished", TaskStatus, PercentageFinished);
            }

            public string DownloadLocation { get; set; }
        }

        public class GarreraJobProgress : ProxyTaskProgress
        {
            public GarreraJobProgress(string taskTypeName)
                : base(taskTypeName)
            {
            }

            public string ProgramRunned { get; set; }
            public string Arguments { get; set; }

            public override string ToString()
            {
                return $"Status: {TaskStatus}";
            }
        }

        public class TransferFileToProxyTaskProgess : ProxyTaskProgress
        {
            public TransferFileToProxyTaskProgess(string taskTypeName) : base(taskTypeName)
            {
            }

            public override string ToString()
            {
                return $"Status: {TaskStatus}";
            }
        }

        public class ServiceBusListenerTaskProgress : ProxyTaskProgress
        {
            public ServiceBusListenerTaskProgress(string taskTypeName) : base(taskTypeName)
            {
            }

            public long NumberOfHandledCommands { get; set; }
            public DateTimeOffset ServiceBusListeningFrom { get; set; }
            public override string ToString()
            {
                return $"The servicebus handler has handled {NumberOfHandledCommands} since {ServiceBusListeningFrom}";
            }
        }

        /// <summary>
        /// Download file parameters
        /// </summary>
        public class FileDownloadParameters : TaskParameters
        {
            public Uri UriToDownload { get; set; }

            /// <summary>
            /// Gets/sets the location for file to be downloaded 
            /// </summary>
            public string TargetLocation { get; set; }

            public string TargetVersion { get; set; }
        }

        /// <summary>
        /// Not derived from TaskParameters, unlike the other parameter classes here.
        /// </summary>
        public class ServiceBusListenerParameters
        {
            /// <summary>
            /// Startup parameters for listening to a servicebus topic for incoming commands.
            /// Might either be a sas token for the "sb://" scheme or an AAD Bearer token for the "http://" scheme
            /// </summary>
            public string SasTokenPhoneToPremises { get; set; }
            public string SubscriptionUri { get; set; }
            public string SubscriptionName { get; set; }
            public string PhoneToPremisesTopic { get; set; }

            /// <summary>
            /// Startup parameters for reporting 'back' to the mothership on the results of received commands,
            /// Might either be a sas token for the "sb://" scheme or an AAD Bearer token for the "http://" scheme
            /// </summary>
            public string SasTokenPremisesToPhone { get; set; }
            public string PremisesToPhoneTopicUri { get; set; }
            public string PremisesToPhoneTopic { get; set; }
        }

        /// <summary>
        /// Update ipv internet operation
        /// </summary>
        public class RemoteUpdateProgress : ProxyTaskProgress
        {
            public RemoteUpdateProgress(string taskTypeName) : base(taskTypeName)
            {
            }

            public override int PercentageFinished { get; set; }

            /// <summary>
            /// Kept separate from PercentageFinished. ToString reports only PercentageFinished.
            /// </summary>
            public int PercentageFinishedDownloading { get; set; }

            public string Status { get; set; }

            public override string ToString()
            {
                // An ordinal, case-sensitive match: only the exact text "Downloading update" shows
                // a percentage, and any other Status is printed as is.
                if (Status == "Downloading update")
                {
                    return string.Format("Status: {0}, {1}% finished", TaskStatus, PercentageFinished);
                }
                else
                {
                    // A null Status leaves the part after the comma empty.
                    return string.Format("Status: {0}, {1}", TaskStatus, Status);
                }
            }
        }

        /// <summary>
        /// Parameters for shutting down old proxy at a controlled time and situation
        /// </summary>
        public class StopProxyParameters : TaskParameters
        {
            public bool InfiniteTime { get; set; }

            public bool SpecifiedTime { get; set; }
            public DateTime DateTimeSilence { get; set; }
            public bool ForceStop { get; set; }
        }

        /// <summary>
        /// Parameters for refreshing stored procs by connector remote command
        /// </summary>
        public class RefreshStoredProcsProxyParameters : TaskParameters
        {
            public string SpGroupId { get; set; }
        }
    }
}
