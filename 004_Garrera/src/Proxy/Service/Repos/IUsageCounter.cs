/*
 * Contract that offers only a decrement on a usage count.
 */
namespace Garrera.Proxy.Service.Repos
{
    internal interface IUsageCounter 
    {
        void Decrement();
    }
}
