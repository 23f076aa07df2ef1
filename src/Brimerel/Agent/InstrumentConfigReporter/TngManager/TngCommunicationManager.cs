/*
 * Concrete TngCommunicationBase with no behaviour of its own; it also keeps the notifier and
 * heartbeat passed to the base.
 */
using System.Security.Cryptography.X509Certificates;


using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Contracts.DeviceCommunication;


namespace Brimerel.Agent.InstrumentConfigReporter.TngManager
{
    internal class TngCommunicationManager : TngCommunicationBase
    {
        /// <summary>
        /// The same heartbeat instance the base pings with, exposed here as a public field.
        /// </summary>
        public IDIHeartBeat _diHeartBeat;
        private readonly IProgressNotifier _progressNotifier;
        public TngCommunicationManager(string ServiceId, IProgressNotifier progressNotifier, IDIHeartBeat diHeartBeat,IDIClientFactory diClientFactory):base(ServiceId,progressNotifier,diHeartBeat,diClientFactory)
        {
            _progressNotifier = progressNotifier;
            _diHeartBeat = diHeartBeat;
        }

      
    }
}
