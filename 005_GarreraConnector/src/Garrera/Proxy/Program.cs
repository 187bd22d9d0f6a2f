/*
 * Starts the connector agent as a Topshelf-hosted Windows service or console process. Main builds
 * configuration from in-memory defaults followed by the gateway default sources, binds it into
 * ProxyMonitorSettings, and registers one monitor per listed log output on a shared
 * MonitorDispatcher. Both statics must be set before HostFactory.Run, because ConstructService
 * hands them to the service's Autofac container and the host's exception handler reports through
 * the dispatcher. If configuration fails to build or bind, the agent exits before any host or
 * monitor is created.
 */
using System;
using System.Collections.Generic;
using Autofac;
using Garrera.Gateway.CloudIntegration;
using Garrera.Proxy.Service;
using Garrera.Proxy.Service.IoC;
using Garrera.Proxy.Service.Monitoring;
using Garrera.Proxy.Service.Tasks;
using Microsoft.Extensions.Configuration;
using Topshelf;

namespace Garrera.Proxy
{
    class Program
    {
        static MonitorDispatcher _monitorDispatcher;
        static IConfiguration _configuration;

        public static void Main(string[] args)
        {
            DefaultCultureInitializer.SetCultures();

            Console.WriteLine("Contoso Connector Agent");

            var cfgBuilder = new ConfigurationBuilder();
            // Later configuration sources override earlier keys, so values from
            // AddGatewayDefaultConfiguration replace these in-memory defaults when both define a
            // key.
            cfgBuilder.AddInMemoryCollection(
                new Dictionary<string, string> {
                    { "ProxyServiceName", "Contoso5.Proxy" },
                    { "BocasEndpoint", "https://gate.contoso.example" },
                    { "ApplicationInsightInstrumentationKeyProxy", "00000000-0000-0000-0000-000000000000" },
                    { "ReplyTimeoutInSeconds", "10" },
                    { "ProxyLogOutput", "EventLog|AppInsights" },
                    { "WebSocketReceiveTimeoutInSeconds", "300" },
                    { "DataChannelKeepAliveInternalInSeconds", "2" },
                    { "DataChannelConnectTimeoutInSeconds", "5" },
                    { "MonitorChannelConnectTimeoutInSeconds", "30" },
                    { "DeveloperMode", true.ToString() },
                    { "MachineName", Environment.MachineName },
                    { "Hidden", false.ToString () }
                });

            cfgBuilder.AddGatewayDefaultConfiguration();

            ProxyMonitorSettings monitorSettings = new ProxyMonitorSettings();
            try
            {
                // A malformed value can surface here as a FormatException (Build) or an
                // InvalidOperationException (Bind); the agent then prints the reason and exits
                // without starting the host.
                _configuration = cfgBuilder.Build();
                // Bind fills only the settable properties whose names match keys, such as
                // ProxyLogOutput, DeveloperMode and Hidden; the booleans arrive as the strings
                // produced by bool.ToString.
                _configuration.Bind(monitorSettings);
            }
            catch (Exception fe) when (fe is FormatException || fe is InvalidOperationException)
            {
                System.Console.WriteLine($"Configuration error. {fe.Message} {fe.InnerException?.Message}");
                // Returning here skips monitor registration and HostFactory.Run, so nothing is
                // left running.
                return;
            }

            //Create monitors based on config setting and register on the monitor dispatcher.
            _monitorDispatcher = new MonitorDispatcher();
            // Must follow a successful Build, because each monitor is constructed with
            // _configuration.
            RegisterMonitors(monitorSettings);

            // PathToConfig is evaluated again for the message, and the path is printed only when
            // it is not null.
            if(ConfigurationBuilderExtensions.PathToConfig() != null) {
                System.Console.WriteLine("PathToConfig: "+ConfigurationBuilderExtensions.PathToConfig());
            }

            HostFactory.Run(configurator =>
            {
                //This can either be started inside a console application OR WinSvc
                configurator.Service<Service.ProxyService>(service =>
                {
                    // Topshelf calls this factory when it needs the service instance, after the
                    // statics above are set; the host settings passed in are not used by
                    // ConstructService.
                    service.ConstructUsing((settings) => ConstructService(settings));

                    service.WhenStarted(c => c.Start());

                    service.WhenStopped(c => c.Stop());

                    service.WhenPaused(c => c.Pause());

                    service.WhenContinued(c => c.Continue());

                    service.WhenShutdown(c => c.Shutdown());
                });

                configurator.RunAsLocalSystem();

                //Hostnames, what you see in Windows Services
                configurator.SetDescription("Contoso Connector");
                configurator.SetDisplayName("Contoso Connector");
                configurator.SetServiceName("ContosoConnector");

                //Service should have option to be stopped
                configurator.EnableShutdown();

                // RestartService takes a delay in minutes, so each of the two restarts waits one
                // minute.
                configurator.EnableServiceRecovery(c => {
                    //Try 2 restarts and then do nothing
                    c.RestartService(1);
                    c.RestartService(1);
                });

                //Automatically attempt auto start the service
                configurator.StartAutomatically();

                // Exceptions seen by the host go to every monitor registered on the shared
                // dispatcher.
                configurator.OnException((ex) =>
                {
                    _monitorDispatcher.ExceptionThrown(ex, "Catched at service level, Final");
                });
            });
        }

        private static void RegisterMonitors(ProxyMonitorSettings monitorSettings)
        {
            // With the default "EventLog|AppInsights", Outputs yields "EventLog" and
            // "AppInsights", which lower-case to the first two cases below.
            foreach (string monitor in monitorSettings.Outputs)
            {
                // Names are compared case-insensitively but not trimmed, so " console" or an empty
                // segment from "a||b" matches no case and is skipped without a message; a name
                // listed twice constructs and registers a second monitor.
                switch (monitor.ToLower())
                {
                    case "eventlog":
                        _monitorDispatcher.RegisterMonitor(new MonitorToWindowsEventlog(_configuration));
                        break;
                    case "appinsights":
                        _monitorDispatcher.RegisterMonitor(new MonitorToApplicationInsights(_configuration));
                        break;
                    case "console":
                        _monitorDispatcher.RegisterMonitor(new MonitorToConsole(_configuration));
                        break;
                    case "file":
                        var monitorToFile = new MonitorToFile(_configuration);
                        _monitorDispatcher.RegisterMonitor(monitorToFile);
                        // The resolved file path is echoed so the console shows where the file
                        // monitor writes.
                        System.Console.WriteLine($"Log to {monitorToFile.LogFile}");
                        break;
                }
            }
        }

        static Service.ProxyService ConstructService(Topshelf.Runtime.HostSettings settings)
        {
            var proxyService = new Service.ProxyService();
            proxyService.Build((builder) =>
            {
                // The lambda returns the static instance, so every resolve gets the configuration
                // built in Main.
                builder.Register<IConfiguration>(c => _configuration)
                    .As<IConfiguration>()
                    .SingleInstance();

                // Both registrations return the same static dispatcher, so IProxyMonitor and
                // IMonitorManager resolve to one object in every scope despite
                // InstancePerLifetimeScope.
                builder.Register<MonitorDispatcher>(c => _monitorDispatcher)
                    .As<IProxyMonitor>()
                    .InstancePerLifetimeScope();

                builder.Register<MonitorDispatcher>(c => _monitorDispatcher)
                    .As<IMonitorManager>()
                    .InstancePerLifetimeScope();

                // A new TaskBoard is created for each lifetime scope.
                builder.RegisterType<TaskBoard>()
                    .InstancePerLifetimeScope();

                Reg.AddServiceRegistations(builder);
            });

            return proxyService;
        }

        internal class ProxyMonitorSettings
        {
            public string ProxyLogOutput { get; set; }
            public string[] Outputs
            {
                get
                {
                    // A missing, empty or whitespace-only value gives an empty array, so
                    // RegisterMonitors registers nothing.
                    if (String.IsNullOrWhiteSpace(ProxyLogOutput))
                        return new string[] { };
                    // A value without '|' becomes a one-element array holding the whole string.
                    if (ProxyLogOutput.Contains("|"))
                        return ProxyLogOutput.Split('|');
                    else return new string[] { ProxyLogOutput };
                }
            }
            /// <summary>
            /// Binding fails (reported as a configuration error) if the configured value is not a valid GUID.
            /// </summary>
            public Guid ApplicationInsightInstrumentationKeyProxy { get; set; }
            public bool DeveloperMode { get; set; }
            public bool Hidden { get; set; }

            /// <summary>
            /// Returns success with an empty message for any settings.
            /// </summary>
            public (bool Success, string Message) IsValid()
            {
                return (true, String.Empty);
            }
        }
    }
}
