/*
 * Holds the keep-alive and connect-timeout settings of the Datachannel section. It also holds the
 * listen result paired with a flag; the retry policy in RetryableDataChannel retries whenever that
 * flag is true.
 */
using Garrera.Gateway.CloudServices.DataChannel;

namespace Garrera.Connector.DataChannel;

internal class DatachannelOptions
{
	public const string SectionName = "Datachannel";
	public int KeepAliveInSeconds { get; set; }
	public int ConnectTimeoutInSeconds { get; set; } = 30;
}

internal class DatachannelRetryDecision
{
	public DatachannelRetryDecision(DatachannelResult datachannelResult, bool shouldDataChannelBeRetried)
	{
		DatachannelResult = datachannelResult;
		ShouldDataChannelBeRetried = shouldDataChannelBeRetried;
	}

	public bool ShouldDataChannelBeRetried { get; set; }

	public DatachannelResult DatachannelResult { get; set; }
}
