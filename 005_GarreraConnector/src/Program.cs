/*
 * Entry point that picks a command-line verb and turns it into the process exit code. Run builds a
 * generic host with Autofac, Serilog and bound options, then passes it to RunHandler. Install and
 * uninstall instead build a small service provider with console logging and the same configuration
 * sources, and call their handler directly. All three paths share AddOptions,
 * ConfigurationArguments and ConfigureSerilog, so a setting or log level changed there applies to
 * every verb.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using CommandLine;
using Garrera.Connector.CommandLine.InstallCommand;
using Garrera.Connector.CommandLine.RunCommand;
using Garrera.Connector.CommandLine.UninstallCommand;
using Garrera.Connector.Common.Configuration;
using Garrera.Connector.Context;
using Garrera.Connector.DataChannel;
using Garrera.Connector.DataChannel.Handlers;
using Garrera.Connector.DI;
using Garrera.Connector.Monitoring;
using Garrera.Connector.Repos.DataAccess;
using Garrera.Connector.SelfUpdater;
using Garrera.Gateway.CloudIntegration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Serilog;
using Serilog.Events;

namespace Garrera.Connector
{
    internal static class Program
    {
        /// <summary>
        /// Verbs: run (default), install and uninstall. Their exit codes end the process.
        /// </summary>
        public static async Task<int> Main(string[] args)
        {
            // Runs before parsing and before any host is built, so every later step sees these
            // cultures.
            DefaultCultureInitializer.SetCultures();

            var parser = new Parser(settings =>
            {
                settings.HelpWriter = Console.Error;
                // Unknown arguments are tolerated because key=value configuration settings share
                // the command line with the verb. A failed parse still maps to
                // CommandLineArgumentsWereInvalid below, and help text goes to standard error.
                settings.IgnoreUnknownArguments = true;
            });

            return await parser.ParseArguments<RunCommandLineOptions, InstallCommandLineOptions, UninstallCommandLineOptions>(args)
                .MapResult(
                    (RunCommandLineOptions options) => RunAsync(options, args),
                    (InstallCommandLineOptions options) => Task.FromResult(Install(options, args)),
                    (UninstallCommandLineOptions options) => Task.FromResult(Uninstall(options, args)),
                    _ => Task.FromResult((int)RunCommandExitCodes.CommandLineArgumentsWereInvalid));
        }

        private static async Task<int> RunAsync(RunCommandLineOptions options, string[] args)
        {
            // Checks that go beyond parsing. Each error is written to standard error, and no host
            // is built.
            if (!RunCommandLineOptionsValidator.ValidateCommandLineArguments(options, out var errors))
            {
                foreach (var error in errors)
                {
                    Console.Error.WriteLine(error);
                }
                return (int)RunCommandExitCodes.CommandLineArgumentsWereInvalid;
            }

            // The host is disposed once RunHandler returns its exit code.
            using var host = BuildHost(options, args);
            return await new RunHandler().RunAsync(host);
        }

        internal static IHost BuildHost(RunCommandLineOptions options, string[] args)
        {
            // Configuration comes from the gateway defaults plus the key=value arguments. Services
            // registered below are handed to Autofac, and DependencyContainer.ConfigureContainer
            // then adds its own registrations to the same container.
            return new HostBuilder()
                .ConfigureAppConfiguration(builder => builder.AddGatewayDefaultConfiguration(ConfigurationArguments(args)))
                .UseSerilog((_, loggerConfiguration) => ConfigureSerilog(loggerConfiguration, options.ConsoleLogging, options.Verbose))
                .UseServiceProviderFactory(new AutofacServiceProviderFactory())
                .ConfigureServices((hostContext, services) =>
                {
                    services.AddHostedService<ConnectorMain>();
                    services.AddHttpClient();
                    // Lets components take the parsed run options as a dependency.
                    services.AddSingleton(options);
                    services.AddSingleton<ISelfUpdater, SelfUpdater.SelfUpdater>();
                    services.AddSingleton<ISpecificProxyMonitor, MonitorToILogger>();
                    AddOptions(services, hostContext.Configuration);
                })
                .ConfigureContainer<ContainerBuilder>(DependencyContainer.ConfigureContainer)
                .Build();
        }

        /// <summary>
        /// What the handlers do not catch themselves ends with their Unknown exit code.
        /// </summary>
        private static int Install(InstallCommandLineOptions options, string[] args)
        {
            // Disposing the provider at the end also disposes the Serilog logger created in
            // BuildCommandServices, because it was added with dispose: true.
            using var services = BuildCommandServices(args);
            var logger = services.GetRequiredService<ILogger<InstallHandler>>();
            try
            {
                // GarreraErpContext is built by hand here, with its own logger and the database
                // connection options that AddOptions binds.
                return new InstallHandler(logger, options,
                    new GarreraErpContext(services.GetRequiredService<ILogger<GarreraErpContext>>(),
                        services.GetRequiredService<IOptions<DatabaseConnectionOptions>>())).Install();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Install command failed");
                return (int)InstallCommandExitCodes.Unknown;
            }
        }

        private static int Uninstall(UninstallCommandLineOptions options, string[] args)
        {
            using var services = BuildCommandServices(args);
            var logger = services.GetRequiredService<ILogger<UninstallHandler>>();
            try
            {
                return new UninstallHandler(logger, options).UninstallWindowsService();
            }
            catch (Exception e)
            {
                logger.LogError(e, "Uninstall command failed");
                return (int)UninstallCommandExitCodes.Unknown;
            }
        }

        /// <summary>
        /// Install and uninstall log to the console and read the same configuration as run.
        /// </summary>
        private static ServiceProvider BuildCommandServices(string[] args)
        {
            // ConfigurationArguments keeps only key=value arguments. Example: from install
            // BocasConversation:ReplyMustArriveInNumberOfSeconds=30 --verbose=true it keeps only
            // the first, since the second starts with '-'.
            var configuration = new ConfigurationBuilder().AddGatewayDefaultConfiguration(ConfigurationArguments(args)).Build();
            var services = new ServiceCollection();
            // Console logging is forced on and verbose forced off, whatever the verb's options
            // say.
            services.AddLogging(logging => logging.AddSerilog(ConfigureSerilog(new LoggerConfiguration(), consoleLogging: true, verbose: false).CreateLogger(), dispose: true));
            AddOptions(services, configuration);
            return services.BuildServiceProvider();
        }

        private static void AddOptions(IServiceCollection services, IConfiguration configuration)
        {
            services.Configure<DatachannelOptions>(configuration.GetSection(DatachannelOptions.SectionName));
            services.Configure<GarreraJobOptions>(configuration.GetSection(GarreraJobOptions.SectionName));
            services.Configure<BocasConversationOptions>(configuration.GetSection(BocasConversationOptions.SectionName));
            // Bound to the whole configuration rather than a section, so its properties read
            // top-level keys.
            services.Configure<DatabaseConnectionOptions>(configuration);
        }

        /// <summary>
        /// Settings on the command line take the form key=value; the verb and its options are not
        /// settings.
        /// </summary>
        private static string[] ConfigurationArguments(string[] args) => args.Where(arg => arg.Contains('=') && !arg.StartsWith('-')).ToArray();

        private static LoggerConfiguration ConfigureSerilog(LoggerConfiguration loggerConfiguration, bool consoleLogging, bool verbose)
        {
            // The Microsoft and System.Net.Http sources log only warnings and above, even when
            // verbose raises every other source to Verbose.
            loggerConfiguration
                .MinimumLevel.Is(verbose ? LogEventLevel.Verbose : LogEventLevel.Information)
                .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                .MinimumLevel.Override("System.Net.Http", LogEventLevel.Warning)
                .Enrich.FromLogContext();
            if (consoleLogging)
            {
                // The console is the only sink this method adds.
                loggerConfiguration.WriteTo.Console();
            }
            return loggerConfiguration;
        }
    }
}
