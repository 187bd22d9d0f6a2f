/*
 * Registers options binding from an IConfiguration into an Autofac container builder, so that the
 * options system fills TOptions from configuration. The shorter overloads all forward to the
 * four-argument form. They supply an empty name, which the options system treats as the default
 * instance, and a binder action that does nothing.
 */
using System;
using Autofac;
using Microsoft.Extensions.Options;
using static System.String;

namespace Garrera.Gateway.CloudServices.Extensions
{
  public static class AutofacExtensions
  {
    public static ContainerBuilder Configure<TOptions>(this ContainerBuilder services, Microsoft.Extensions.Configuration.IConfiguration config) where TOptions : class
    {
      return Configure<TOptions>(services, Empty, config);
    }

    public static ContainerBuilder Configure<TOptions>(this ContainerBuilder services, string name, Microsoft.Extensions.Configuration.IConfiguration config)
        where TOptions : class
    {
      return Configure<TOptions>(services, name, config, _ => { });
    }

    public static ContainerBuilder Configure<TOptions>(this ContainerBuilder services, Microsoft.Extensions.Configuration.IConfiguration config, Action<Microsoft.Extensions.Configuration.BinderOptions> configureBinder)
        where TOptions : class
    {
      return Configure<TOptions>(services, Empty, config, configureBinder);
    }

    public static ContainerBuilder Configure<TOptions>(this ContainerBuilder services, string name, Microsoft.Extensions.Configuration.IConfiguration config, Action<Microsoft.Extensions.Configuration.BinderOptions> configureBinder) where TOptions : class
    {
      if (services == null)
      {
        throw new ArgumentNullException(nameof(services));
      }
      if (config == null)
      {
        throw new ArgumentNullException(nameof(config));
      }

      // Supplies the change token that lets options monitors rebind TOptions when the
      // configuration reloads; one instance is shared.
      services.Register<IOptionsChangeTokenSource<TOptions>>(_ => new ConfigurationChangeTokenSource<TOptions>(name, config)).SingleInstance();
      // Binds config onto TOptions for the options instance whose name matches name.
      services.Register<IConfigureOptions<TOptions>>(_ => new NamedConfigureFromConfigurationOptions<TOptions>(name, config, configureBinder)).SingleInstance();
      return services;
    }

  }
}
