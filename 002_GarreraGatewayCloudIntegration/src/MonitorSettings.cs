/*
 * Settings holder with a single flag, DetailedExceptions, and no logic.
 */
namespace Garrera.Gateway.CloudIntegration
{
    public class MonitorSettings
    {
        public bool DetailedExceptions { get; set; }
    }
}
