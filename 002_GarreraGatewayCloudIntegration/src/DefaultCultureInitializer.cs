/*
 * Forces the en-US culture for both formatting and UI text. It sets the process-wide defaults that
 * new threads pick up, and also sets the calling thread itself.
 */
using System.Globalization;
using System.Threading;


namespace Garrera.Gateway.CloudIntegration
{

    public static class DefaultCultureInitializer
    {
        public static void SetCultures()
        {
            var cultureInfo = CultureInfo.CreateSpecificCulture("en-US");
            
            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;

            // The calling thread is assigned directly, so it also uses en-US even if its culture
            // was set explicitly before this call.
            Thread.CurrentThread.CurrentCulture = cultureInfo;
            Thread.CurrentThread.CurrentUICulture = cultureInfo;
        }
    }
}
