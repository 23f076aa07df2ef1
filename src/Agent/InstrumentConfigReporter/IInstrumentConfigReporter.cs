using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Agent.InstrumentConfigReporter {
  /// <summary>
  /// A platform's reporter of configured instruments and their status.
  /// </summary>
  public interface IInstrumentConfigReporter {
    void InitializeInstrumentConfigurationSystems();
    void UpdateDeviceStatusAndAcqDetail();
    List<LocalInstrumentConfiguration> QueryConfiguredInstruments();
    bool IsInstrumentServiceSystemConnected();
    void SetChroDataReader();
  }
}
