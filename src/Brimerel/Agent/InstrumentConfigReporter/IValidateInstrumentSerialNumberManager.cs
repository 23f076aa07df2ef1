using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    public interface IValidateInstrumentSerialNumberManager
    {
        (List<LocalInstrumentConfiguration>, string error) ValidateSerialNumber(List<LocalInstrumentConfiguration> instConfigs, bool isTriggeredFromUi = false);

        (List<LocalInstrumentConfiguration>, string error) ValidateSiiSerialNumber(List<LocalInstrumentConfiguration> instConfigs);
    }
}
