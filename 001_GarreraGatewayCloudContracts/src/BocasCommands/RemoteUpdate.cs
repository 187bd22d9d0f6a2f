/*
 * Defines two payload-free command types, DownloadUpdate and RemoteUpdate, both derived from
 * BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class DownloadUpdate : BocasCommandBase
    {
        public DownloadUpdate()
        {
        }
    }

    public class RemoteUpdate : BocasCommandBase
    {
        public RemoteUpdate()
        {
        }
    }
}
