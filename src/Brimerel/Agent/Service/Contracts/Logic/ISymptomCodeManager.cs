namespace Brimerel.Agent.Service.Contracts.Logic
{
    /// <summary>The symptom codes of the configured instruments, kept from the cloud.</summary>
    public interface ISymptomCodeManager
    {
        void RefreshSymptomCodes();
    }
}
