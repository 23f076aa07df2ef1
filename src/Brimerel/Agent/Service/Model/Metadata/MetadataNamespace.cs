namespace Brimerel.Agent.Service.Model.Metadata
{
    // AgentMigrateTokenUtil.cs imports this namespace but uses none of its types; a namespace needs a type to exist.
    internal static class MetadataNamespace
    {
    }
}
