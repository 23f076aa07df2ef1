/*
 * Builds a fixed description of the agent's local HTTP service and writes it as a JSON manifest
 * file into a shared service registry folder. The description covers the endpoint, its two TNG
 * event routes, the auth scheme and some metadata. Save does all the work in one pass and reports
 * failures through the injected progress notifier instead of throwing, while Delete leaves the
 * file in place. The device id and web link are added only when the agent already holds a token,
 * so a manifest written before registration lacks them.
 */
using System;
using Brimerel.Agent.InstrumentConfigReporter.Dal.AgentServiceManifest;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;
using Brimerel.ICSCommon.ApiClient;
using System.IO;
using Agent.DeviceIdentity.SoftwareInfo;

namespace Brimerel.Agent.InstrumentConfigReporter.AgentServiceManifest
{
    /// <summary>
    /// class to write service manifest in json format.
    /// used by secure TNGCommunicationManager for TNG communication.
    /// TNG will use http rest calls to communicate with the agent.
    /// Thus making Agent as a Service!
    /// </summary>
    public class AgentServiceManifestDal : IAgentServiceManifestDal
    {

        /// <summary>
        /// Used only to report failures caught in Save.
        /// </summary>
        private readonly IProgressNotifier _progressNotifier;

        public AgentServiceManifestDal(IProgressNotifier progressNotifier) 
        {
            _progressNotifier = progressNotifier;
        }

        public void Save()
        {
            try
            {
                // Enum comparison: any environment declared after official in TfcEnvironment skips
                // writing, so the outcome depends on that enum's member order.
                if (AgentServiceConfiguration.TfcEnvironment > TfcEnvironment.official)
                {
                    return;
                }
                ServiceManifest agentManifest = new ServiceManifest();
                // set values
                agentManifest.VendorName = "BrimerelFisher";
                agentManifest.ServiceId = "almanacagent";
                agentManifest.ApiVersion = "1";
                agentManifest.AssemblyVersion = AgentAssemblyVersion.CurrentAppVersion();
                agentManifest.Name = "BrimerelFisher Almanac Agent";
                agentManifest.Description = "This api provides services to Instruments for reporting status and health to the Almanac / ADAPT applications running in BrimerelFisher Cloud. Consumers of the api include to the Tray UI for registering an instrument and uploading files to the cloud. It also provides apis for instruments like TNG, LC devices, etc. to report service bundle generation complete events, calibration events, signature events, etc. It also exposes services like download cloud files that other applications like XCalibur can consume.";
                // The routes below are relative to this endpoint, and the Swagger link further
                // down repeats the same host and port, so they must change together.
                agentManifest.Endpoint = "http://127.0.0.1:42830";

                var serviceRoute = new ServiceRoute() { Key = "tng_serviceBundleCompleteCallback", Route = "/agent/inst/tng/events/ServiceBundleCompleted" };
                agentManifest.Routes.Add(serviceRoute);
                var serviceRoute2 = new ServiceRoute() { Key = "tng_sessionevents", Route = "/agent/inst/tng/events/SessionComplete" };
                agentManifest.Routes.Add(serviceRoute2);

                agentManifest.AuthInfo.Add("authschema", "localhost");
                // Without a token these two metadata entries are absent; both are built from the
                // same token's DeviceId.
                if (ICAgentSettingsInstance.HasToken())
                {
                    agentManifest.Metadata.Add(MetadataKeys.DeviceId.ToString(), ICAgentSettingsInstance.Token.DeviceId);
                    agentManifest.Metadata.Add(MetadataKeys.DetailWebAppUrl.ToString(), AdaptLinkHelper.Instance.DeviceStatusUrl(ICAgentSettingsInstance.Token.DeviceId));

                }

                agentManifest.Metadata.Add(MetadataKeys.SwaggerApiDocmentation.ToString(), $"http://127.0.0.1:42830/swagger");
                agentManifest.Metadata.Add(MetadataKeys.TfcEnvironment.ToString(), AgentServiceConfiguration.TfcEnvironment.ToString());

                //JSON file name = serviceid_v
                var filename = agentManifest.ServiceId + "_v" + agentManifest.ApiVersion + ".manifest";

                // With the values set above the file name is almanacagent_v1.manifest, so the
                // manifest lands as Brimerel_ServiceRegistry\almanacagent_v1.manifest under the
                // all-users Documents folder.
                string registryPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments), "Brimerel_ServiceRegistry");
                SimpleJsonFileUtil.SaveJsonFileToDisk(agentManifest, registryPath, filename);
            }
            catch (UnauthorizedAccessException ex)
            {
                // Access errors are reported with a null exception and only their message appended
                // to the text. Every other exception goes to the handler below together with the
                // exception object. Neither path rethrows, so a failed write does not surface to
                // the caller of Save.
                _progressNotifier.RaiseNotifyError("Agent", null, "Error while creating Almanac Agent manifest, " + ex.Message, "Save");

            }
            catch (Exception ex)
            {
                _progressNotifier.RaiseNotifyError("Agent", ex, "Error while creating Almanac Agent manifest", "Save");
            }
        }

        public void Delete()
        {
            //not deleting the service manifest while shutting down the service
        }
    }
}
