namespace Brimerel.Agent.Service.Contracts.Network
{
    // InstrumentConfigurationHistoryManager.cs imports this namespace but uses none of its types; a namespace needs a type to exist.
    internal static class NetworkNamespace
    {
    }
}
