/*
 * Command type with no data, derived from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class StopDataChannels : BocasCommandBase
    {
        public StopDataChannels()
        {
        }
    }
}
