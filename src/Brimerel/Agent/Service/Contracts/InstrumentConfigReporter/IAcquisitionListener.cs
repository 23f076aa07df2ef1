using System;
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;
using BrimerelFisher.Foundation.Acquisition;

namespace Brimerel.Agent.Service.Contracts.InstrumentConfigReporter
{
    /// <summary>Listens to the Foundation acquisition service and reports its instruments and sequences.</summary>
    public interface IAcquisitionListener
    {
        /// <summary>Raised when the connection to the acquisition service is (re)established.</summary>
        event EventHandler OnConnectOfSeverConnection;

        bool IsConnected { get; }

        /// <summary>Connects to the acquisition service in the background.</summary>
        void InitializeAsync();

        List<LocalInstrumentConfiguration> QueryConfiguredInstruments();

        bool IsRunstateActive(RunState runState);

        bool IsAcquireXExperiment(Guid sequenceId);

        List<AddSequenceActivityEventDetail> GetPendingOrActiveSequenceList();

        List<AddSequenceActivityEventDetail> GetCompletedSequenceList();

        void Pause();

        void Resume();

        void Stop();
    }
}
