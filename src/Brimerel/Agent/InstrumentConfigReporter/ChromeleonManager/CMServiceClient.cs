/*
 * Reads the Windows service state of the Chromeleon instrument server and maps it to
 * CMServiceStatus. IsCMServiceRunning checks afresh on each read and is true only for Running.
 */
using System.ServiceProcess;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.ChromeleonManager
{
    public class CMServiceClient : ICMServiceClient
    {
        private const string EventSource = "CMServiceClient";
        /// <summary>
        /// Name used to look up the Windows service.
        /// </summary>
        private const string CMServiceName = "ChromeleonInstrumentServer";

        private readonly IProgressNotifier _progressNotifier;
      

        public bool isCMServiceRunning { get; private set; }

        public CMServiceClient(IProgressNotifier progressNotifier)
        {
            _progressNotifier = progressNotifier;
        }

        public CMServiceStatus GetCMServiceStatus()
        {
            CMServiceStatus status = CMServiceStatus.Unknown;
            // A new controller on each call reads the state fresh. If no service with this name
            // exists, reading Status throws, and nothing in this method catches it.
            ServiceController controller = new ServiceController(CMServiceName);

            switch (controller.Status)
            {
                case ServiceControllerStatus.StartPending:
                    status = CMServiceStatus.Starting;
                    break;
                case ServiceControllerStatus.Running:
                    status = CMServiceStatus.Running;
                    break;
                case ServiceControllerStatus.StopPending:
                    status = CMServiceStatus.StopPending;
                    break;
                case ServiceControllerStatus.Stopped:
                    status = CMServiceStatus.Stopped;
                    break;
                // Paused leaves the status at Unknown without writing the log line that the
                // default case writes.
                case ServiceControllerStatus.Paused:
                    break;
                case ServiceControllerStatus.ContinuePending:
                case ServiceControllerStatus.PausePending:
                default:
                    status = CMServiceStatus.Unknown;
                    // A pending pause or continue, and any other state, is logged with the raw
                    // controller status.
                    _progressNotifier.RaiseNotify(EventSource, $"Chromeleon Service Status- {controller.Status}");
                    break;
            }
            return status;
        }

        public bool IsCMServiceRunning
        {
            get
            {
                if (GetCMServiceStatus() != CMServiceStatus.Running)
                {
                    return false;
                }

                return true;
            }
        }
    }
}
