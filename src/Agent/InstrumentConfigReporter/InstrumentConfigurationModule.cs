/*
 * Autofac module that wires up instrument configuration reporting: the bootstrap, the two platform
 * reporters, the plugin module, local signature storage, acquisition listening, run-time
 * estimation and the services that push instrument status and configuration to the cloud. Every
 * type registration here is SingleInstance, so each service is shared for the container's
 * lifetime. FoundationConfigurationManager and CmConfigurationManager are both registered as
 * IInstrumentConfigReporter and also keyed by InstrumentSystemDiType, so callers pick one by
 * platform through the Func factory; resolving the unkeyed service yields the one registered last,
 * CmConfigurationManager.
 */
using Agent.InstrumentConfigReporter.Acquisition;
using Agent.InstrumentConfigReporter.Acquisition.ConfiguredInstruments;
using Agent.InstrumentConfigReporter.Chromeleon_SII;
using Agent.InstrumentConfigReporter.FoundationManager;
using Agent.InstrumentConfigReporter.Logic;
using Agent.InstrumentConfigReporter.PluginLogic;
using System;
using Autofac;
using Brimerel.Agent.InstrumentConfigReporter;
using Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager;
using Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite;
using Brimerel.Agent.InstrumentConfigReporter.FoundationManager;


using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter {
  public class InstrumentConfigurationModule : Autofac.Module {
    /// <summary>
    /// Static container handle with an internal setter; Load does not assign it.
    /// </summary>
    public static IContainer DIContainer { get; internal set; }

    protected override void Load(ContainerBuilder builder) {
      base.Load(builder);
      // The strategy used for these registrations is key-based registration.

      //Initialize Configured Systems 
      builder.RegisterType<InstrumentConfigurationBootstrap>().As<IInstrumentConfigurationBootstrap>().SingleInstance();

      //foundation Instrument Configuration Manager
      builder.RegisterType<FoundationConfigurationManager>().As<IInstrumentConfigReporter>()
       .Keyed<IInstrumentConfigReporter>(InstrumentSystemDiType.Foundation).SingleInstance();

      //cm Instrument Configuration Manager
      builder.RegisterType<CmConfigurationManager>().As<IInstrumentConfigReporter>()
        .Keyed<IInstrumentConfigReporter>(InstrumentSystemDiType.Chromeleon).SingleInstance();

      // The lambda resolves IComponentContext from c instead of capturing c itself, because the
      // context passed to a registration lambda is only valid while that resolve is running, and
      // the returned function is called later. Passing a platform with no keyed registration makes
      // ResolveKeyed throw.
      builder.Register<Func<InstrumentSystemDiType, IInstrumentConfigReporter>>(c => {
        var cc = c.Resolve<IComponentContext>();
        return platform => cc.ResolveKeyed<IInstrumentConfigReporter>(platform);
      });

      builder.Register<Func<InstrumentSystemDiType, IInstrumentConfigReporter>>(c => {
        var cc = c.Resolve<IComponentContext>();
        return platform => cc.ResolveKeyed<IInstrumentConfigReporter>(platform);
      });

      //  Needs to be the first plugin loaded.  Other modules are dependent on these registrations
      builder.RegisterModule(new PluginModule());

      builder.RegisterType<AgentMigrateTokenUtil>().As<IAgentMigrateTokenUtil>().SingleInstance();
      builder.RegisterType<SignatureDb>().As<ISignatureDb>().SingleInstance();
      builder.RegisterType<LocalSignatureDataManager>().As<ILocalSignatureDataManager>().SingleInstance();

      // One SingleInstance registration exposed as two services, so IAcquisitionListener and
      // IAcquistionEventSource resolve to the same AcquisitionListener object.
      builder.RegisterType<AcquisitionListener>().As<Brimerel.Agent.Service.Contracts.InstrumentConfigReporter.IAcquisitionListener>()
        .As<IAcquistionEventSource>().SingleInstance();

      builder.RegisterType<RawfileChroDataReader>().As<IRawfileChroDataReader>().SingleInstance();

      builder.RegisterType<RunTimeEstimator>().As<IRunTimeEstimator>().SingleInstance();

      builder.RegisterType<DeviceConnectInstrumentState>().As<IDeviceConnectInstrumentState>().SingleInstance();

      builder.RegisterType<KnownConfiguredManager>().As<IKnownConfiguredManager>().SingleInstance();

      builder.RegisterType<InstrumentConfigChangeManager>().As<IInstrumentConfigChangeManager>().SingleInstance();

      builder.RegisterType<InstrumentConfigurationHistoryManager>().As<IInstrumentConfigurationHistoryManager>()
        .SingleInstance();

      builder.RegisterType<ValidateInstrumentSerialNumberManager>().As<IValidateInstrumentSerialNumberManager>()
      .SingleInstance();

      builder.RegisterType<InstrumentConfigurationReporter>()
        .As<Brimerel.Agent.Service.Contracts.InstrumentConfigReporter.IInstrumentConfigurationReporter>()
        .SingleInstance();

      #region UpdateInstrumentStateOnCloud
      builder.RegisterType<FoundationUpdateInstrumetStatusOnCloud>().As<IFoundationUpdateInstrumetStatusOnCloud>().SingleInstance();

      builder.RegisterType<UpdateInstrumentConfiguredToCloud>().As<IUpdateInstrumentConfiguredToCloud>().SingleInstance();

      builder.RegisterType<CmUpdateInstrumentStatusOnCloud>().As<ICmUpdateInstrumentStatusOnCloud>().SingleInstance();

      builder.RegisterType<InstrumentStatusTimer>()
        .As<Brimerel.Agent.Service.Contracts.InstrumentConfigReporter.IInstrumentStatusTimer>()
        .SingleInstance();

      builder.RegisterType<UpdateInstrumentStatusOnCloud>()
        .As<Brimerel.Agent.Service.Contracts.InstrumentConfigReporter.IUpdateInstrumentStatusOnCloud>().SingleInstance();
      #endregion

      builder.RegisterType<CheckUserAccessManager>().As<ICheckUserAccessManager>().SingleInstance();

      builder.RegisterType<CmSiiIntrumentConfigurationResponse>().As<ICmSiiIntrumentConfigurationResponse>()
        .SingleInstance();

     builder.RegisterType<AgentCommandManager>().As<IAgentCommandManager>().SingleInstance();
     builder.RegisterType<MethodRunTimeLogic>().As<IMethodRunTimeLogic>().SingleInstance();

     // Autofac resolves constructor dependencies when a service is requested, so the order of
     // these registrations does not affect wiring; it matters only when one service has several
     // registrations.
     builder.RegisterType<ChromeleonAccessorSignature>().As<IChromeleonAccessorSignature>().SingleInstance();
     builder.RegisterType<ChromeleonDeclaration>().As<IChromeleonDeclaration>().SingleInstance();
     builder.RegisterType<SIIAccessor>().As<ISIIAccessor>().SingleInstance();
    }
  }
}
