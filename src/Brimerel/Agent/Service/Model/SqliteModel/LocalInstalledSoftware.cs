namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A program installed on this computer, a row of InstalledSoftware.</summary>
    public class LocalInstalledSoftware
    {
        public string SoftwareName { get; set; }
        public string Company { get; set; }
        public string Version { get; set; }
        public string InstalledDate { get; set; }
    }
}
