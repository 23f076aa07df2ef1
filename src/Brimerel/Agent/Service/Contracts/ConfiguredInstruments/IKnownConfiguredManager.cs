namespace Brimerel.Agent.Service.Contracts.ConfiguredInstruments
{
    /// <summary>The well-known instruments of this computer, as shown to the user.</summary>
    public interface IKnownConfiguredManager
    {
        KnownConfiguredInstruments GetWellKnownConfiguredMassSpec();
    }
}
