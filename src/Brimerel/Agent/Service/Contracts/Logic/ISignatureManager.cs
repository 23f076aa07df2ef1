namespace Brimerel.Agent.Service.Contracts.Logic
{
    /// <summary>Uploads instrument signature packets to the cloud.</summary>
    public interface ISignatureManager
    {
        /// <summary>True when the cloud accepted the packet.</summary>
        bool SendSignaturePacket(string signaturePacketJson, string deviceId);
    }
}
