namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>The acquisition service connection state, sent with RaiseNotifyAcquisitionStatusEvent.</summary>
    public class IsAcquisitionServiceConnected
    {
        public bool IsConnected { get; set; }
    }
}
