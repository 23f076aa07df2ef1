/*
 * Plain settable pair of a Key string and a Route string.
 */
namespace Brimerel.Agent.InstrumentConfigReporter.Dal.AgentServiceManifest
{
    public class ServiceRoute
    {
        public string Key { get; set; }
        public string Route { get; set; }
        public ServiceRoute() { }
    }
}
