using System;
using System.Linq;
using Garrera.Gateway.Configuration;
using Garrera.Gateway.Configuration.Exceptions;

namespace Microsoft.Extensions.Configuration
{
    /// <summary>
    /// This is the official location for the Garrera.Gateway Configuration Extensions.
    /// </summary>
    public static class ConfigurationExtensions
    {
        /// <summary>
        /// Returns a Gateway Config from the current configuration reference.
        /// </summary>
        /// <typeparam name="T">The type of the config item</typeparam>
        /// <param name="config">The config reference</param>
        /// <param name="gatewayConfigItem">The item from GatewayConfigs to get</param>
        /// <returns>T</returns>
        public static T GetGatewayConfig<T>(this IConfiguration config, GatewayConfigs gatewayConfigItem)
        {
            // The key is the enum member's name as written, so renaming a member changes the
            // setting it reads.
            var configName = Enum.GetName(typeof(GatewayConfigs), gatewayConfigItem);
            // A missing key or a value that cannot be converted to T yields default(T) or an
            // exception from the binder; there is no fallback here.
            return config.GetValue<T>(configName);
        }

        /// <summary>
        /// Returns a Gateway Config from the current configuration reference. If the value is null, it will return the given default value.
        /// </summary>
        /// <typeparam name="T">The type of the config item</typeparam>
        /// <param name="config">The config reference</param>
        /// <param name="gatewayConfigItem">The item from GatewayConfigs to get</param>
        /// <param name="defaultValue">The default value if the config is null</param>
        /// <returns>T</returns>
        public static T GetGatewayConfig<T>(this IConfiguration config, GatewayConfigs gatewayConfigItem,T defaultValue)
        {
            var configName = Enum.GetName(typeof(GatewayConfigs), gatewayConfigItem);
            // The default applies only when the key is absent, not when it is present with a value
            // that fails conversion.
            return config.GetValue<T>(configName,defaultValue);
        }

        /// <summary>
        /// Gets the Gateway Config from the current configuration reference. If throwErrorIfConfigIsNotFound is true and the config cannot be found
        /// then a ConfigurationCannotBeFoundException is thrown.
        /// </summary>
        /// <typeparam name="T">The type of the config item</typeparam>
        /// <param name="config">The config reference</param>
        /// <param name="gatewayConfigItem">The item from GatewayConfigs to get</param>
        /// <param name="throwErrorIfConfigIsNotFound">If set to true and the configuration cannot be found an exception will be thrown.</param>
        /// <returns>T</returns>
        /// <exception cref="ConfigurationCannotBeFoundException"></exception>
        public static T GetGatewayConfig<T>(this IConfiguration config, GatewayConfigs gatewayConfigItem, bool throwErrorIfConfigIsNotFound)
        {
            var configName = Enum.GetName(typeof(GatewayConfigs), gatewayConfigItem);

            // Only top-level children are checked, case-insensitively; a key present solely as a
            // nested section name still counts as found.
            if (!config.GetChildren().Any(x => x.Key.Equals(configName, StringComparison.InvariantCultureIgnoreCase)) && throwErrorIfConfigIsNotFound)
            {
                // Thrown only when both the key is absent and the caller asked for it; otherwise
                // an absent key falls through to default(T).
                throw new ConfigurationCannotBeFoundException($"The configuration value with key {configName} cannot be found.");
            }

            return config.GetValue<T>(configName);
        }

        public static string KISEndpoint(this IConfiguration configuration)
        {
            // nameof ties the key to this method's name, which must match the GatewayConfigs
            // member of the same name.
            return configuration.GetValue<string>(nameof(KISEndpoint));
        }

        /// <summary>
        /// The default is returned when the key is absent; null is returned when no default is
        /// given.
        /// </summary>
        public static string ApplicationInsightInstrumentationKeyGateway(this IConfiguration configuration, string defaultValue = null)
        {
            return configuration.GetValue<string>(nameof(ApplicationInsightInstrumentationKeyGateway), defaultValue);
        }
    }
}
