/*
 * Base for replies with a success flag and a proxy version; the new() constraint lets the
 * constructor create Statistics, so it starts non-null.
 */
namespace CloudContracts.Garrera5Commands
{
    public abstract class ReplyBase<TStatistics> where TStatistics : Garrera.Gateway.CloudContracts.Garrera5Commands.ConnectorStatistics, new()
    {
        public ReplyBase()
        {
            Statistics = new TStatistics();
        }

        public bool ExecutedSuccessfully { get; set; }

        public string ProxyVersion { get; set; }

        public TStatistics Statistics { get; set; }
    }
}
