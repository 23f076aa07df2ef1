// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
namespace Brimerel.ICSCommon.Model
{
    /// <summary>A file extension known to the cloud, a row of the local FileExtensions table.</summary>
    public class FileExtension
    {
        public int Id { get; set; }
        public string Extension { get; set; }
        public string Format { get; set; }
        public string OS { get; set; }
        public bool IsDangerous { get; set; }
    }
}
