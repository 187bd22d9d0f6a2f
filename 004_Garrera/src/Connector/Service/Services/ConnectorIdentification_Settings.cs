/*
 * Holds one settable path string; the empty constructor sets nothing, so the path stays null until
 * a caller assigns it.
 */
using Microsoft.Extensions.Configuration;

using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Garrera.Gateway.CloudContracts.SocketFrames;

namespace Garrera.Connector.Service.Services
{
	public class ConnectorIdentification_Settings
	{
		public ConnectorIdentification_Settings()
		{
		}

		public string AgentIdentificationPath { get; set; }
	}
}
