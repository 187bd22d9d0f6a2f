/*
 * Abstract base that the command classes here derive from; it holds no state.
 */
namespace Garrera.Gateway.CloudContracts.BocasCommands
{
    public abstract class BocasCommandBase
    {
        protected BocasCommandBase()
        {
        }
    }
}
