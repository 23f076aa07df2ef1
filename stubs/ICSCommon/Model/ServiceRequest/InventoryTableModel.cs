// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.ServiceRequest
{
    /// <summary>One instrument to look up in the cloud inventory.</summary>
    public class InventoryTableModel
    {
        public string productModel { get; set; }
        public string instrumentSerialNumber { get; set; }
    }
}
