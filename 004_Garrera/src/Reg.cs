/*
 * Extension methods that register connector service types with an Autofac ContainerBuilder.
 */
using Autofac;
using Garrera.Connector.Service.DataChannel;
using Garrera.Connector.Service.Keys;
using Garrera.Connector.Service.InspectorChannel;
using Garrera.Proxy.Service;
using Garrera.Proxy.Service.Handlers;

public static class Reg
{
    public static void AddServiceRegistations(this ContainerBuilder builder)
    {
        builder.RegisterType<ValidationKey>().InstancePerLifetimeScope();
        builder.RegisterType<DataChannelsToPuerto>().InstancePerLifetimeScope();
        builder.RegisterType<OperationalContext>().InstancePerLifetimeScope();
        builder.RegisterType<DataChannelFromConnectorToPuerto>();
        // AdministratieLocks is the only singleton, so every scope shares one lock set. Most other
        // types get one instance per lifetime scope, and the data channel and handler types get a
        // new instance on each resolve.
        builder.RegisterType<AdministratieLocks>().As<IAdministratieLocks>().SingleInstance();
        builder.RegisterType<InspectorChannelDictionary>().InstancePerLifetimeScope();
        builder.RegisterType<InspectorChannelAgentHandler>();
    }
    /// <summary>
    /// Registers three of the same types as AddServiceRegistations. Calling both adds duplicate
    /// registrations, and Autofac then resolves the last one.
    /// </summary>
    public static void AddServiceRegistations2(this ContainerBuilder builder)
    {
        builder.RegisterType<InspectorChannelDictionary>().InstancePerLifetimeScope();
        builder.RegisterType<InspectorChannelAgentHandler>();
        builder.RegisterType<ValidationKey>().InstancePerLifetimeScope();
    }
}
