using System;

namespace Brimerel.Agent.Service.Model.General
{
    /// <summary>What a remote service bundle request asks for, handed to the service bundle manager.</summary>
    public class ServiceBundleArgs
    {
        public DateTime? RequestTargetDay { get; set; }

        public bool Testing_ThrowException { get; set; }

        public bool Testing_ThrowTngWarning { get; set; }

        public bool Testing_ThrowQEWarning { get; set; }

        public bool Testing_ThrowSiiWarning { get; set; }
    }
}
