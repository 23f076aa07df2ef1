namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>The mass spec serial number entered by hand, the row of SerialNumberManual.</summary>
    public class SerialNumberManual
    {
        public string SerialNumber { get; set; }
    }
}
