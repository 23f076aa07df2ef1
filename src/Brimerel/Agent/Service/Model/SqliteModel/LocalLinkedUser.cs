namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A cloud user linked to this instrument, a row of LinkedUser2.</summary>
    public class LocalLinkedUser
    {
        public int Id { get; set; }
        public string UserName { get; set; }
        public string PrincipalId { get; set; }
        public LocalInstUserRole Role { get; set; }
        public string ContactNumber { get; set; }
        public bool IsActive { get; set; }
        public bool IsServiceContactNumber { get; set; }
    }

    public enum LocalInstUserRole
    {
        None = 0,
        Administrators = 1,
        Users = 2
    }

    /// <summary>A user's new service contact number.</summary>
    public class UpdateLocalUserContactNumber
    {
        public string UserName { get; set; }
        public string ContactNumber { get; set; }
    }
}
