/*
 * Holds what ReadRawFileMetadata learns about a raw file, together with the upload decision, and
 * flattens the descriptive part into a dictionary keyed by property name.
 */
using System.Collections.Generic;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class RawFileMetaDataResult
    {
        public bool DoNotUpload { get; set; }
        public string DoNotUploadReason { get; set; }

        public string AcquisitionDateTimeStr { get; set; }

        public string SampleType { get; set; }

        /// <summary>
        /// Not set by ReadRawFileMetadata; it stays null unless a caller fills it.
        /// </summary>
        public string FileHash { get; set; }

        public string InstrumentMethod { get; set; }

        public string[] ConfiguredInstruments { get; set; }

        public double RunDuration { get; set; }

        public bool HasMs1Scans { get; set; }

        public bool? FullScan { get; set; }

        public string CreatorId { get; set; }

        public int ScanEventCount { get; set; }

        public Dictionary<string, string> UserLabelValues { get; set; }



        /// <summary>
        /// Leaves out DoNotUpload and DoNotUploadReason and turns ScanEventCount into a string,
        /// while other values keep their types, so null reference fields appear as null entries.
        /// </summary>
        public Dictionary<string, object> ToDictionary()
        {
            return new Dictionary<string, object>
            {
                { "AcquisitionDateTimeStr", AcquisitionDateTimeStr },
                { "SampleType", SampleType },
                { "FileHash", FileHash },
                { "InstrumentMethod", InstrumentMethod },
                { "ConfiguredInstruments", ConfiguredInstruments },
                { "RunDuration", RunDuration },
                { "HasMs1Scans", HasMs1Scans },
                { "FullScan", FullScan },
                { "CreatorId", CreatorId },
                { "ScanEventCount", ScanEventCount.ToString() },
                { "UserLabelValues", UserLabelValues }

            };
        }

    }
}
