/*
 * Command that carries a URI to download and a target location string.
 */
using System;

namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class DownloadFile : BocasCommandBase
    {
        public DownloadFile()
        {
        }

		public Uri UriToDownload { get; set ; }
		public string TargetLocation { get; set; }
		
	}
}
