/*
 * Interface that exposes a single read-only Name property.
 */
namespace Garrera.Gateway.CloudContracts.Garrera5Commands
{
    public interface IProxyCommand
    {
        string Name { get; }
    }
}
