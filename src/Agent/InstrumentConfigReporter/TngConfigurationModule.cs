/*
 * Autofac module that registers the TNG client services as singletons. Both communication managers
 * get the same service id. The open-access manager and the secured manager are each keyed by
 * DeviceDiType, and two factory delegates let callers pick a manager or an event invoker for a
 * platform at run time.
 */
using Autofac;
using System;
using Brimerel.Agent.InstrumentConfigReporter.TngManager;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter
{
    public class TngConfigurationModule : Module
    {
        private const string ServiceId = "TNGClient";

        protected override void Load(ContainerBuilder builder)
        {
            base.Load(builder);

            // WithParameter matches the ServiceId value by constructor parameter name, so each
            // type given it needs a constructor parameter named ServiceId.
            builder.RegisterType<DIHeartBeat>().WithParameter("ServiceId", ServiceId).As<IDIHeartBeat>().SingleInstance();
            builder.RegisterType<TngConfigurationBootstrap>().As<ITngConfigurationBootstrap>().SingleInstance();

            builder.RegisterType<TngCommunicationManager>().WithParameter("ServiceId", ServiceId)
                .As<IDeviceEventInvoker>()
                .Keyed<IDeviceEventInvoker>(DeviceDiType.OpenAccess)
                .As<IDeviceCommunicationManager>()
                .Keyed<IDeviceCommunicationManager>(DeviceDiType.OpenAccess)
                .SingleInstance();

            // This is also registered as the unkeyed IDeviceEventInvoker. Autofac lets the later
            // default registration win, so resolving IDeviceEventInvoker without a key returns
            // this secured manager. An unkeyed IDeviceCommunicationManager, by contrast, still
            // resolves to the open-access manager.
            builder.RegisterType<TngSecureCommunicationManager>().WithParameter("ServiceId", ServiceId)
                .As<ISignatureEventSource>()
                .As<IDeviceEventInvoker>()
                .Keyed<IDeviceEventInvoker>(DeviceDiType.FlexSecured)
                .Keyed<IDeviceCommunicationManager>(DeviceDiType.FlexSecured)
                .SingleInstance();

            // IComponentContext is resolved here because the context passed into a registration
            // lambda must not be kept. As an example, the returned delegate given
            // DeviceDiType.FlexSecured yields the single secured manager instance. A key with no
            // registration makes ResolveKeyed throw.
            builder.Register<Func<DeviceDiType, IDeviceCommunicationManager>>(c =>
            {
                var context = c.Resolve<IComponentContext>();
                return platform => context.ResolveKeyed<IDeviceCommunicationManager>(platform);
            });

            builder.Register<Func<DeviceDiType, IDeviceEventInvoker>>(c =>
            {
                var context = c.Resolve<IComponentContext>();
                return platform => context.ResolveKeyed<IDeviceEventInvoker>(platform);
            });
        }
    }
}
