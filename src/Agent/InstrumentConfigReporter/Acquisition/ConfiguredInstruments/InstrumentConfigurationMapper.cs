/*
 * Maps stored local instrument configurations to cloud model types: a whole list to InstConfigured
 * entries, or one entry to an InstConfigurationChange tagged with a change type. Both mappings
 * apply the same rule for entries whose InstrumentType is exactly "LC". For those entries,
 * Description and Type are used when they are not null. Otherwise the display name and
 * InstrumentType fields are used.
 */
using System.Collections.Generic;
using Brimerel.Agent.Service.Model.General;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition.ConfiguredInstruments
{
    public static class InstrumentConfigurationMapper
    {
        public static List<InstConfigured> ToInstConfigured(this List<LocalInstrumentConfiguration> localInstConfig)
        {
            var list = new List<InstConfigured>();
            foreach (var instConfig in localInstConfig)
            {
                // Example: an LC entry with Type Pump and SIIModule M1 gets InstrumentTypeDisplay
                // "Pump {M1}". With SIIModule null it is just "Pump". A non-LC entry, or an LC
                // entry with Type null, keeps its stored InstrumentTypeDisplay.
                list.Add(new InstConfigured
                {
                    Id = instConfig.Id,
                    Description = instConfig.InstrumentType.Equals("LC") && instConfig.Description != null ? instConfig.Description : instConfig.InstrumentNameDisplay,
                    DriverVersion = instConfig.DriverVersion,
                    FirmwareVersion = instConfig.FirmwareVersion,
                    InstrumentType = instConfig.InstrumentType,
                    InstrumentTypeDisplay = instConfig.InstrumentType.Equals("LC") && instConfig.Type != null ?
                                            instConfig.Type + (instConfig.SIIModule != null ? " {" + instConfig.SIIModule + "}" : "") : instConfig.InstrumentTypeDisplay,
                    SerialNumber = instConfig.SerialNumber
                });
            }            
            return list;
        }

        public static InstConfigurationChange ToChanged(this LocalInstrumentConfiguration instConfigured, InstrumentChangeType changeType)
        {
            // Unlike ToInstConfigured, InstrumentType here becomes the bare Type for LC entries,
            // with no module suffix, and there is no separate display field.
            return new InstConfigurationChange
            {
                ChangeType = changeType,
                Description = instConfigured.InstrumentType.Equals("LC") && instConfigured.Description != null ? instConfigured.Description : instConfigured.InstrumentNameDisplay,
                DriverVersion = instConfigured.DriverVersion,
                Id = instConfigured.Id,
                InstrumentType = instConfigured.InstrumentType.Equals("LC") && instConfigured.Type != null ? instConfigured.Type : instConfigured.InstrumentType,
                SerialNumber = instConfigured.SerialNumber
            };
        }
    }
}
