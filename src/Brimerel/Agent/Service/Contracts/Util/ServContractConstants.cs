namespace Brimerel.Agent.Service.Contracts.Util
{
    /// <summary>Constants of the service contracts; imported as the alias SC, no member is read yet.</summary>
    public static class ServContractConstants
    {
    }
}
