using System.IO;
using Microsoft.Extensions.Configuration;

namespace Microsoft.Extensions.Configuration
{
    /// <summary>
    /// Extensions to configure the Garrera.Gateway applications
    /// This is the official location for the Garrera.Gateway Configuration Extensions.
    /// </summary>
    public static class ConfigurationBuilderExtensions
    {
        /// <summary>
        /// The local environment variable for the configuration file path
        /// </summary>
        const string LocalConfigFileEnvironmentVariableName = "GarreraGatewayConfig";

        /// <summary>
        /// Gets the path to local gateway configuration.
        /// </summary>
        /// <returns></returns>
        public static string PathToConfig()
        {
            // Returns null when the variable is unset, so callers must treat a missing value as
            // "no file".
            return System.Environment.GetEnvironmentVariable(LocalConfigFileEnvironmentVariableName);
        }

        /// <summary>
        /// Adds the default gateway configuration. Sets the path to the local gateway configuration file(if found)
        /// Adds the environment variables as configuration
        /// </summary>
        /// <param name="configBuilder">The configuration builder we are extending</param>
        /// <returns></returns>
        public static IConfigurationBuilder AddGatewayDefaultConfiguration(this IConfigurationBuilder configBuilder)
        {
            string localConfigurationPath = PathToConfig();

            // Whitespace counts as unset; without this check an empty path would reach SetBasePath
            // and fail.
            if (!string.IsNullOrWhiteSpace(localConfigurationPath))
            {
                // The base path is the file's directory, and only the bare file name is given to
                // AddJsonFile, which resolves it against that directory.
                configBuilder.SetBasePath(Path.GetDirectoryName(localConfigurationPath));
                // Optional, so a path that names a file which does not exist loads nothing instead
                // of throwing at build time.
                configBuilder.AddJsonFile(Path.GetFileName(localConfigurationPath), optional: true);
            }
            
            // Added after the JSON file so environment variables override file values for the same
            // key.
            configBuilder.AddEnvironmentVariables();

            return configBuilder;
        }

        /// <summary>
        /// Adds the default gateway configuration.
        /// </summary>
        /// <param name="configBuilder">The configuration builder we are extending</param>
        /// <param name="args">Command-Line args</param>
        /// <returns></returns>
        public static IConfigurationBuilder AddGatewayDefaultConfiguration(this IConfigurationBuilder configBuilder,string[] args)
        {
            string localConfigurationPath = PathToConfig();

            if (!string.IsNullOrWhiteSpace(localConfigurationPath))
            {
                configBuilder.SetBasePath(Path.GetDirectoryName(localConfigurationPath));
                configBuilder.AddJsonFile(Path.GetFileName(localConfigurationPath), optional: true);
            }

            // Order sets precedence: the JSON file, then environment variables, then the command
            // line, which wins last.
            configBuilder.AddEnvironmentVariables();
            configBuilder.AddCommandLine(args);

            return configBuilder;
        }
    }
}
