/*
 * Payload-free command type derived from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class SimulateException : BocasCommandBase
    {
        public SimulateException()
        {
        }
    }
}
