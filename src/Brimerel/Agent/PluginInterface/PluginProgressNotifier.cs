/*
 * Relays plugin notifications through one shared instance: RaiseNotify wraps the source and
 * message in a PluginNotifyItem and invokes NotifyEvent.
 */
using System;
using Brimerel.Agent.PluginInterface.Model;

namespace Brimerel.Agent.PluginInterface
{
    /// <summary>Passes the plugins' notifications to whoever subscribed to NotifyEvent.</summary>
    public class PluginProgressNotifier
    {
        public static PluginProgressNotifier Instance { get; } = new PluginProgressNotifier();

        public event Action<PluginNotifyItem> NotifyEvent;

        public void RaiseNotify(string source, string message)
        {
            // With no subscriber the ?. skips the call, so the notification is dropped.
            NotifyEvent?.Invoke(new PluginNotifyItem { Source = source, Message = message });
        }
    }
}
