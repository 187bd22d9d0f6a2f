/*
 * Carries a single string in a lowercase property named rainbow.
 */
namespace Garrera.Gateway.CloudContracts
{
    public class RainbowDto
    {
        public string rainbow { get; set; }
    }
}
