// Stand-in for the cloud platform's shared model library (Brimerel.ICSCommon); see README.md.
using System.Collections.Generic;

namespace Brimerel.ICSCommon.Model.Security
{
    /// <summary>The users the cloud allows on an instrument.</summary>
    public class InstSecurityAdapt
    {
        public List<InstUserAdapt> Users { get; set; }
    }

    public class InstUserAdapt
    {
        public string PrincipalId { get; set; }
        public string UserName { get; set; }
        public InstIconUserRole UserRole { get; set; }
    }

    /// <summary>A user's role on the instrument; 0 is no role.</summary>
    public enum InstIconUserRole
    {
        SysadexLocalAdmin = 1
    }
}
