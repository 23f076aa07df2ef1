// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model.ServiceRequest
{
    /// <summary>The inventory's answer for one instrument looked up.</summary>
    public class InventoryTargetResponse
    {
        public bool InventoryRecordFound { get; set; }
        public InventoryTarget InventoryTarget { get; set; }
    }

    /// <summary>An inventory record; the warranty dates are date strings.</summary>
    public class InventoryTarget
    {
        public string ReportedProductModel { get; set; }
        public string SerialNumber { get; set; }
        public string ProductFamily { get; set; }
        public string MaterialNumber { get; set; }
        public string WarrantyEndDate { get; set; }
        public string ExtendedWarrantyEndDate { get; set; }
    }
}
