using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Brimerel.Agent.Service.Contracts.DeviceCommunication
{
    // Bodies of the device services' signature routes (ddi/v1/tng/webhooks/..., ddi/v1/tng/monitor/signature).

    /// <summary>A signature webhook registration (Name, Secret, Callback) or its removal (ID).</summary>
    public class SignatureRequest
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Secret { get; set; }
        public string Callback { get; set; }
    }

    public class SignatureResponse
    {
        public string ID { get; set; }
    }

    public class SignatureDeRegisterResponse
    {
    }

    /// <summary>A signature packet from a device; Data is null when the device did not answer.</summary>
    public class TngSignatureResponse
    {
        public SignaturePacket Data { get; set; }
    }
}
