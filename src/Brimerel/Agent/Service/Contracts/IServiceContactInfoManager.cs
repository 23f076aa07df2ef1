namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>Keeps the instruments' service contact information in the signature database.</summary>
    public interface IServiceContactInfoManager
    {
        void SendServiceContactInfoToSignatureDB();
    }
}
