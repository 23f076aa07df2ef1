namespace Brimerel.Agent.Service.Contracts.Logic
{
    /// <summary>Processing of the signature events of the devices (no member is called by this module).</summary>
    public interface ISignatureProcessingManager
    {
    }
}
