/*
 * Command type without properties, deriving from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class SetIdleTimes : BocasCommandBase
    {
        public SetIdleTimes()
        {
        }
     
	}
}
