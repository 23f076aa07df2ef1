namespace Brimerel.Agent.Service.Model.EventArgs
{
    // AgentMigrateTokenUtil.cs imports this namespace but uses none of its types; a namespace needs a type to exist.
    internal static class EventArgsNamespace
    {
    }
}
