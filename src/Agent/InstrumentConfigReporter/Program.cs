using System;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter.AgentServiceManifest;
using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;
using Brimerel.Agent.InstrumentConfigReporter.Dal.AppConfig;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.InstrumentConfigReporter.DIClients.CM;
using Brimerel.Agent.InstrumentConfigReporter.DIClients.GC;
using Brimerel.Agent.InstrumentConfigReporter.TngManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Contracts.InstrumentConfigReporter;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Host;
using Brimerel.Agent.Service.Model.SqliteModel;
using Brimerel.Agent.Service.Stubs;

namespace Agent.InstrumentConfigReporter {
  /// <summary>
  /// Starts the module as the agent service does: settings, local databases, the container with the
  /// agent's registrations and this module's, the start-up housekeeping, platform detection and the
  /// platform's reporter; runs until Enter or the end of input, taking the local acquisition
  /// controls (pause, resume, stop) as input lines meanwhile.
  /// </summary>
  public static class Program {
    private const string EventSource = "Agent";

    /// <summary>
    /// Runs the module; with "register DEVICEID MASTERTOKEN USERNAME PRINCIPALID INSTRUMENTNAME" it
    /// stores the instrument's registration instead, as the agent does when a user registers it.
    /// </summary>
    public static void Main(string[] args) {
      AgentConfigurationManager.LoadConfigurationSettings();
      using (var container = BuildContainer()) {
        if (args.Length == 6 && args[0] == "register") {
          Register(container, args[1], args[2], args[3], args[4], args[5]);
          return;
        }
        Start(container);
        string control;
        while (!string.IsNullOrEmpty(control = Console.ReadLine())) {
          Control(container, control.Trim());
        }
        Stop(container);
      }
    }

    /// <summary>
    /// The agent's local acquisition controls, one input line each: "pause", "resume" or "stop" the
    /// Foundation run.
    /// </summary>
    private static void Control(IContainer container, string control) {
      var listener = container.Resolve<IAcquisitionListener>();
      switch (control) {
        case "pause": listener.Pause(); break;
        case "resume": listener.Resume(); break;
        case "stop": listener.Stop(); break;
        default: Console.WriteLine("Unknown control '" + control + "': pause, resume or stop; Enter stops"); break;
      }
    }

    private static void Register(IContainer container, string deviceId, string masterToken, string userName, string principalId, string instrumentName) {
      var db = container.Resolve<ILocalAgentDb>();
      db.InitializeInstance();
      new LocalInstrumentRegistrationDal(db.SQLiteConnection).EncryptAndInsert(new LocalInstrumentRegistration {
        DeviceId = deviceId,
        MasterTokenUnencrypted = masterToken,
        PrivKeyUnencrypted = string.Empty,
        RegisteredByUserName = userName,
        RegisteredByPrincipalId = principalId,
        InstrumentName = instrumentName
      });
      Console.WriteLine("Instrument '" + instrumentName + "' registered as device " + deviceId);
    }

    /// <summary>
    /// The agent's own registrations and stand-ins, then the module's.
    /// </summary>
    public static IContainer BuildContainer() {
      var builder = new ContainerBuilder();
      builder.RegisterType<ProgressNotifier>().AsSelf().As<IProgressNotifier>().SingleInstance();
      builder.RegisterType<FileManager>().As<IFileManager>().As<IPathManager>().SingleInstance();
      builder.RegisterType<LocalAgentDb>().As<ILocalAgentDb>().SingleInstance();
      builder.RegisterType<AgentSettingsManager>().AsSelf().AsImplementedInterfaces().SingleInstance();
      builder.RegisterType<InstalledSoftwareManager>().As<IInstalledSoftwareManager>().SingleInstance();
      builder.Register(c => (ICMConfigurationManager)c.Resolve<IInstrumentConfigurationBootstrap>());
      builder.RegisterType<CMServiceClient>().As<ICMServiceClient>().SingleInstance();
      builder.RegisterType<AgentServiceManifestDal>().As<IAgentServiceManifestDal>().SingleInstance();
      builder.RegisterType<CloudStandIn>().AsImplementedInterfaces().SingleInstance();
      builder.RegisterType<AgentModulesStandIn>().AsImplementedInterfaces().SingleInstance();
      builder.RegisterType<DIClientFactory>().As<IDIClientFactory>().SingleInstance();
      builder.RegisterType<AgentEndPointListener>().AsSelf().SingleInstance();
      builder.RegisterType<TngConfigurationManager>().AsSelf().SingleInstance();
      builder.RegisterType<ChromoleonDIClient>().As<IChromoleonDIClient>().SingleInstance();
      builder.RegisterType<GasChromatographyDIClient>().As<IGasChromatographyDIClient>().SingleInstance();
      builder.RegisterModule(new InstrumentConfigurationModule());
      builder.RegisterModule(new TngConfigurationModule());
      var container = builder.Build();
      InstrumentConfigurationModule.DIContainer = container;
      return container;
    }

    /// <summary>
    /// What the agent service does at shutdown for this module: it ends the Chromeleon monitor process.
    /// </summary>
    public static void Stop(IContainer container) {
      container.Resolve<ICmSiiIntrumentConfigurationResponse>().KillChromeleonProcess();
    }

    /// <summary>
    /// What the agent service does at start for this module.
    /// </summary>
    public static void Start(IContainer container) {
      var notifier = container.Resolve<IProgressNotifier>();
      container.Resolve<ILocalAgentDb>().InitializeInstance();
      container.Resolve<ISignatureDb>().InitializeInstance(notifier);
      // Detection comes before the settings: the first instrument settings' defaults depend on it.
      container.Resolve<ICMConfigurationManager>().DetectInstalledSystems();
      container.Resolve<AgentSettingsManager>().LoadSettings();

      var migrateTokenUtil = container.Resolve<IAgentMigrateTokenUtil>();
      if (migrateTokenUtil.MigrateIconTokenToAdaptIsNeeded() && !migrateTokenUtil.MigrateIconTokenToAdapt()) {
        migrateTokenUtil.MigrateIconTokenToAdaptFailedSoUnregister();
      }
      container.Resolve<IAgentServiceManifestDal>().Save();
      DataCleanupManager.CleanupOldSqliteRecords();
      DataCleanupManager.CleanupOldSignatureRecords();

      container.Resolve<IInstrumentConfigurationBootstrap>().LoadInstrumentSystemType();
      container.Resolve<AgentEndPointListener>().Start();
      var tngDetected = false;
      try {
        notifier.RaiseNotify(EventSource, "TNG: " + container.Resolve<ITngConfigurationBootstrap>().LoadTngDeviceInfo());
        tngDetected = true;
      }
      catch (Exception ex) {
        notifier.RaiseNotify(EventSource, "TNG not detected: " + ex.Message);
      }
      if (tngDetected) {
        // Creates the TNG communication manager of the detected communication type.
        container.Resolve<TngConfigurationManager>();
      }
      container.Resolve<IChromoleonDIClient>().CMDIRegistration();
      container.Resolve<IGasChromatographyDIClient>().GCDIRegistration();

      var platform = InstrumentConfigSystem.InstrumentSystemType;
      if (platform == null) {
        notifier.RaiseNotify(EventSource, "No acquisition platform detected (Foundation or Chromeleon)");
        return;
      }
      notifier.RaiseNotify(EventSource, "Detected platform: " + platform);
      var reporter = container.Resolve<Func<InstrumentSystemDiType, IInstrumentConfigReporter>>()(platform.Value);
      reporter.InitializeInstrumentConfigurationSystems();
      reporter.SetChroDataReader();
    }
  }
}
