using System;

namespace Brimerel.Agent.Service.Contracts.InstrumentConfigReporter
{
    /// <summary>The polling timer of the instrument status reports.</summary>
    public interface IInstrumentStatusTimer
    {
        event EventHandler OnInstrumentStatusTimerTrigger;

        /// <summary>Set by the handler: true polls at the active interval, false at the idle one.</summary>
        bool IsRunStateActive { get; set; }

        void Initialize();

        void TriggerNow();

        void Change(bool instrumentIsRunning);

        void Stop();
    }
}
