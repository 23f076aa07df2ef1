/*
 * Holds the source and message of one notification that PluginProgressNotifier passes to its
 * subscribers.
 */
namespace Brimerel.Agent.PluginInterface.Model
{
    /// <summary>One plugin notification.</summary>
    public class PluginNotifyItem
    {
        public string Source { get; set; }
        public string Message { get; set; }
    }
}
