/*
 * Payload-free command type deriving from BocasCommandBase, carrying no data.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class CancelLoop : BocasCommandBase
    {
        public CancelLoop()
        {
        }
    }
}
