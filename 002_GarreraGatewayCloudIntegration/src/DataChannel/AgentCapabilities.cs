namespace Garrera.Gateway.CloudIntegration.DataChannel
{
    /// <summary>
    /// What the agent tells Puerto about itself when a data channel opens.
    /// </summary>
    public class AgentCapabilities
    {
        public enum FileContentSupportLevel
        {
            NotSupported,
            Supported
        }

        public string QueryApiLevel { get; set; }
        public string AgentVersion { get; set; }
        public string GarreraBuild { get; set; }
        public string PingMethodToUse { get; set; }
        public FileContentSupportLevel FileContentSupport { get; set; }
    }

    /// <summary>
    /// Puerto's answer to GetFileContentLimits, in kilobytes.
    /// </summary>
    public class FileContentLimits
    {
        public int MaxInlineKb { get; set; }
        public int MaxStreamUploadKb { get; set; }
    }
}
