// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;
using System.Configuration;
using System.IO;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>Entry point to the acquisition service.</summary>
    public static class AcquisitionService
    {
        /// <summary>App setting naming the state file that stands in for the running service.</summary>
        internal const string StateFileSetting = "FoundationStateFile";

        /// <summary>
        /// Connects to the service. Throws, as when the service is not running, while the state
        /// file is not there.
        /// </summary>
        public static IAcquisition GetServer()
        {
            var setting = ConfigurationManager.AppSettings[StateFileSetting];
            if (string.IsNullOrWhiteSpace(setting))
            {
                throw new InvalidOperationException("Acquisition service is not running (app setting " + StateFileSetting + " is not set).");
            }
            return new StateFileAcquisition(Path.GetFullPath(setting));
        }
    }
}
