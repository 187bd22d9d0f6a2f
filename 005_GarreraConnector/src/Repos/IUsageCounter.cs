/*
 * A counter that this interface can only lower.
 */
namespace Garrera.Connector.Repos
{
    internal interface IUsageCounter
    {
        void Decrement();
    }
}
