/*
 * Raised when Puerto answers the websocket upgrade with 401 or 403. RetryableDataChannel does not
 * retry it and cancels the outer conversation retry token instead.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.DataChannel;

internal class DataChannelUnAuthorizedException : Exception
{
	public DataChannelUnAuthorizedException()
	{
	}

	public DataChannelUnAuthorizedException(string message) : base(message)
	{
	}

	public DataChannelUnAuthorizedException(string message, Exception innerException) : base(message, innerException)
	{
	}

	protected DataChannelUnAuthorizedException(SerializationInfo info, StreamingContext context) : base(info, context)
	{
	}
}
