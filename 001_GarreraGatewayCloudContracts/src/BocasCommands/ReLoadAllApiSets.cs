/*
 * Command type with no payload, derived from BocasCommandBase.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public class ReLoadAllApiSets : BocasCommandBase
    {
        public ReLoadAllApiSets()
        {
        }
    }
}
