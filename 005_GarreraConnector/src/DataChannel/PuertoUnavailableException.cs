/*
 * Signals that Puerto was unavailable or refused the websocket upgrade. The retry policy in
 * RetryableDataChannel retries it with back-off and logs it without the exception details.
 */
using System;
using System.Runtime.Serialization;

namespace Garrera.Connector.DataChannel;

internal class PuertoUnavailableException : Exception
{
	public PuertoUnavailableException()
	{
	}

	public PuertoUnavailableException(string message) : base(message)
	{
	}

	public PuertoUnavailableException(string message, Exception innerException) : base(message, innerException)
	{
	}

	protected PuertoUnavailableException(SerializationInfo info, StreamingContext context) : base(info, context)
	{
	}
}
