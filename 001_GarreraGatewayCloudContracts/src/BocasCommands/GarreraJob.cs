/*
 * Command type with no properties, deriving from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class GarreraJob : BocasCommandBase
    {
        public GarreraJob()
        {
        }
    }
}
