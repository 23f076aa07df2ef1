namespace Brimerel.Agent.Service.Contracts.ServiceBundle
{
    /// <summary>Whom a service bundle is shared with.</summary>
    public enum ShareWithServiceType
    {
        Undefined
    }

    /// <summary>The execution state of a service bundle request.</summary>
    public enum ServiceBundleState
    {
        Failed
    }
}
