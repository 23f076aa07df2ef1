// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>Audit data passed with a submitted sequence; the stand-in keeps no audit trail.</summary>
    public class CfrAuditData
    {
    }
}
