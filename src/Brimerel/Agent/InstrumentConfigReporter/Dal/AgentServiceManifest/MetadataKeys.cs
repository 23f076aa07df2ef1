/*
 * Keys naming manifest metadata entries; DeviceId comes first with value zero.
 */
namespace Brimerel.Agent.InstrumentConfigReporter.Dal.AgentServiceManifest
{
    public enum MetadataKeys
    {
        DeviceId,
        DetailWebAppUrl,
        TfcEnvironment,
        SwaggerApiDocmentation
    }
}
