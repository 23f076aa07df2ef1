/*
 * Pairs a connection kind with its state, the two arguments of a connection status event. Both
 * enums number from 0 in declared order.
 */
namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>The connection a RaiseNotifyConnectionStatusEvent reports on.</summary>
    public enum ConnectionType
    {
        Cloud,
        Acquisition,
        SYSADEX,
        AgentGatewayConnection,
        SCSAgentConnection,
        GWDCConnectionType
    }

    /// <summary>
    /// default(ConnectionStatus) is NotSetup.
    /// </summary>
    public enum ConnectionStatus
    {
        NotSetup,
        Connected,
        Disconnected,
        Disconnected_Auth_Issue,
        Failed
    }
}
