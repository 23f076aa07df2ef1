/*
 * Abstract base for platform reporters that implements IInstrumentConfigReporter by leaving every
 * member abstract, so subclasses supply all behavior and there is no shared state.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Agent.InstrumentConfigReporter {
  public abstract class InstrumentConfigReporterBase :IInstrumentConfigReporter
  {
    public abstract void InitializeInstrumentConfigurationSystems();
    public abstract void UpdateDeviceStatusAndAcqDetail();
    public abstract List<LocalInstrumentConfiguration> QueryConfiguredInstruments();
    public abstract bool IsInstrumentServiceSystemConnected();
    public abstract void SetChroDataReader();
  }
}
