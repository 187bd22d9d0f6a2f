/*
 * Command type without properties, derived from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class ClearAllConnectionPools : BocasCommandBase
    {
        public ClearAllConnectionPools()
        {
        }
    }
}
