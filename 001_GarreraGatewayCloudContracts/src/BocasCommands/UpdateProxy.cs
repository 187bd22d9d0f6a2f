/*
 * Command whose download URI and target location are set once by the constructor and cannot change
 * afterwards; neither argument is validated.
 */
using System;

namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class UpdateProxy : BocasCommandBase
    {

        public UpdateProxy(Uri uriToDownloadProxy, string targetLocation)
        {
            this.UriToDownloadProxy = uriToDownloadProxy;
            this.TargetLocation = targetLocation;
        }
        public Uri UriToDownloadProxy { get; }
        public string TargetLocation { get;  }
    }
}
