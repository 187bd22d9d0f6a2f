/*
 * Command type with no payload, derived from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class CancelComms : BocasCommandBase
    {
        public CancelComms()
        {
        }
    }
}
