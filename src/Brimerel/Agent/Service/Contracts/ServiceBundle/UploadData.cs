namespace Brimerel.Agent.Service.Contracts.ServiceBundle
{
    /// <summary>Who asked for a service bundle upload.</summary>
    public class UploadData
    {
        public string ServiceBundleRequestedByUserName { get; set; }
        public string ServiceBundleRequestedByPrincipalId { get; set; }
    }
}
