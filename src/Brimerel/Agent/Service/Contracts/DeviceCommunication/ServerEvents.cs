/*
 * Wraps a device-service callback: ServerEventDetail names the event and holds the raw response,
 * and ServerEventArgs carries it to OnServerEvent and OnSignatureEvent handlers.
 */
using System;

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    /// <summary>An event a device service called back with.</summary>
    public class ServerEventDetail
    {
        public string EventName { get; set; }
        /// <summary>
        /// Typed as object, so a handler must cast it before using any member.
        /// </summary>
        public object ServerResponse { get; set; }
    }

    public class ServerEventArgs : EventArgs
    {
        public ServerEventArgs(ServerEventDetail serverEventDetail)
        {
            ServerEventDetail = serverEventDetail;
        }

        public ServerEventDetail ServerEventDetail { get; }
    }
}
