using System;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Stubs;

namespace Agent.InstrumentConfigReporter {
  /// <summary>
  /// Starts the module as the agent service does: settings, local database, the container with the
  /// agent's registrations and this module's, then platform detection; runs until Enter or the end
  /// of input.
  /// </summary>
  public static class Program {
    private const string EventSource = "Agent";

    public static void Main() {
      AgentConfigurationManager.LoadConfigurationSettings();
      using (var container = BuildContainer()) {
        InstrumentConfigurationModule.DIContainer = container;
        var notifier = container.Resolve<IProgressNotifier>();
        container.Resolve<ILocalAgentDb>().InitializeInstance();

        container.Resolve<IInstrumentConfigurationBootstrap>().LoadInstrumentSystemType();
        notifier.RaiseNotify(EventSource, "Detected platform: " + (InstrumentConfigSystem.InstrumentSystemType?.ToString() ?? "none"));
        try {
          notifier.RaiseNotify(EventSource, "TNG: " + container.Resolve<ITngConfigurationBootstrap>().LoadTngDeviceInfo());
        }
        catch (Exception ex) {
          notifier.RaiseNotify(EventSource, "TNG not detected: " + ex.Message);
        }

        notifier.RaiseNotify(EventSource, "Running; press Enter to stop.");
        Console.ReadLine();
      }
    }

    /// <summary>
    /// The agent's own registrations, then the module's.
    /// </summary>
    public static IContainer BuildContainer() {
      var builder = new ContainerBuilder();
      builder.RegisterType<ProgressNotifier>().AsSelf().As<IProgressNotifier>().SingleInstance();
      builder.RegisterType<FileManager>().As<IFileManager>().As<IPathManager>().SingleInstance();
      builder.RegisterType<LocalAgentDb>().As<ILocalAgentDb>().SingleInstance();
      builder.RegisterType<CloudStandIn>().AsImplementedInterfaces().SingleInstance();
      builder.RegisterType<AgentModulesStandIn>().AsImplementedInterfaces().SingleInstance();
      builder.RegisterModule(new InstrumentConfigurationModule());
      builder.RegisterModule(new TngConfigurationModule());
      return builder.Build();
    }
  }
}
