/*
 * Registers the connector's services with an Autofac container builder and sets, for each type,
 * which interfaces resolve it and how long an instance lives. Contexts, the monitor dispatcher,
 * the worker, the task board, the locks, the inspector channel dictionary and the repositories are
 * single instances shared by every consumer. HomeService and ProxyTalksToBocas get a fresh
 * instance on each resolve, and OperationalContext gets one per lifetime scope. ConfigureContainer
 * only records registrations, so it must run on the builder before the container is built.
 */
using Autofac;
using Garrera.Connector.CommandLine;
using Garrera.Connector.DataChannel;
using Garrera.Connector.Services;
using Garrera.Connector.Tasks;
using Garrera.Gateway.CloudIntegration;
using Garrera.Connector.Monitoring;
using System.Runtime.Versioning;
using Garrera.Connector.Context;
using Garrera.Gateway.CloudServices.DataChannel;
using Garrera.Connector.MonitorChannel;
using Garrera.Connector.CommandLine.RunCommand;

namespace Garrera.Connector.DI
{
    internal static class DependencyContainer
    {
        internal static void ConfigureContainer(ContainerBuilder builder)
        {
            //context
            builder.RegisterType<HostContext>().As<IHostContext>().SingleInstance();
            builder.RegisterType<ConnectorContext>().As<IConnectorContext>().SingleInstance();
            builder.RegisterType<GarreraErpContext>().As<IGarreraErpContext>().SingleInstance();
            // Each context is held once per container, so every consumer of the same interface
            // sees the same state.
            builder.RegisterType<AllContext>().As<IContext>().SingleInstance();

            //monitor
            builder.RegisterType<MonitorDispatcher>()
                .As<IProxyMonitor>()
                .As<IMonitorManager>()
                .SingleInstance();

            // With no lifetime call, Autofac's per-dependency default applies, so each resolve of
            // ISpecificProxyMonitor builds a new MonitorToApplicationInsights. The
            // MonitorDispatcher above is instead one shared instance behind both IProxyMonitor and
            // IMonitorManager.
            builder.RegisterType<MonitorToApplicationInsights>()
                .As<ISpecificProxyMonitor>();

            //RunCommandExitCode
            builder.RegisterType<RunCommandExitCode>().As<IRunCommandExitCode>().SingleInstance();

            //injection
            builder.RegisterType<ProcessEndWatcher>().SingleInstance();

            builder.RegisterType<Worker>().As<IWorker>().SingleInstance();

            builder.RegisterType<HomeService>().InstancePerDependency();

            builder.RegisterType<Conversation.ProxyTalksToBocas>().InstancePerDependency();

            builder.RegisterType<ImageResizer>().As<IImageResizer>().SingleInstance();

            builder.RegisterType<TaskBoard>().SingleInstance();

            builder.RegisterType<DataChannelsToPuerto>().SingleInstance();

            builder.RegisterType<OperationalContext>().InstancePerLifetimeScope();

            // RetryableDataChannel, DataChannelFromConnectorToPuerto and
            // InspectorChannelAgentHandler also use the default, so each resolve builds a new
            // instance.
            builder.RegisterType<RetryableDataChannel>();

            builder.RegisterType<DataChannelFromConnectorToPuerto>();

            builder.RegisterType<AdministratieLocks>().As<IAdministratieLocks>().SingleInstance();
            
            // One dictionary for the whole container, so every consumer sees the same set of open
            // inspector channels; its handlers come from InspectorChannelAgentHandler.Factory,
            // which Autofac generates from the plain registration that follows.
            builder.RegisterType<InspectorChannelDictionary>().SingleInstance();
            
            //InspectorChannelAgentHandler
            builder.RegisterType<InspectorChannelAgentHandler>();

            //repositories
            builder.RegisterType<Garrera.Connector.Repos.ExecuteQueryRepo>().As<Repos.IExecuteQueryRepo>().SingleInstance();

            builder.RegisterType<Garrera.Connector.Repos.CallStoredProcedureRepo>().As<Repos.ICallStoredProcedureRepo>().SingleInstance();
        }
    }
}
