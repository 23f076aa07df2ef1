// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System;
using System.Collections.Generic;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.FilterEnums;

namespace BrimerelFisher.CommonCore.RawFileReader
{
    /// <summary>
    /// JSON shape of a raw stand-in file (property names = these C# names; see README.md).
    /// </summary>
    internal class RawFileDocument
    {
        public DateTime CreationDate { get; set; }
        public string CreatorId { get; set; }
        public bool InAcquisition { get; set; }
        public double ExpectedRunTime { get; set; }
        public SampleInformation SampleInformation { get; set; }
        public string[] UserLabel { get; set; }
        public List<InstrumentDocument> Instruments { get; set; }
        public List<InstrumentMethodDocument> InstrumentMethods { get; set; }
    }

    /// <summary>A device that recorded data, with its scans in scan-number order (scan 1 first).</summary>
    internal class InstrumentDocument
    {
        public Device DeviceType { get; set; }
        public List<ScanDocument> Scans { get; set; }
    }

    /// <summary>One scan: retention time in minutes, total ion current, and its scan event.</summary>
    internal class ScanDocument
    {
        public double Time { get; set; }
        public double Intensity { get; set; }
        public MSOrderType MSOrder { get; set; } = MSOrderType.Ms;
        public ScanModeType ScanMode { get; set; } = ScanModeType.Full;
    }

    /// <summary>An instrument method embedded in the raw file: the device's name and the method text.</summary>
    internal class InstrumentMethodDocument
    {
        public string Name { get; set; }
        public string FriendlyName { get; set; }
        public string Text { get; set; }
    }
}
