/*
 * Declares serial number validation returning a list and an error string; the reporter keeps its
 * own list when the returned one is null and only logs a non-blank error.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;

namespace Brimerel.Agent.InstrumentConfigReporter
{
    public interface IValidateInstrumentSerialNumberManager
    {
        (List<LocalInstrumentConfiguration> instConfigs, string Error) ValidateSerialNumber(List<LocalInstrumentConfiguration> instConfigs, bool isTriggeredFromUi = false);

        (List<LocalInstrumentConfiguration> instConfigs, string Error) ValidateSiiSerialNumber(List<LocalInstrumentConfiguration> instConfigs);
    }
}
