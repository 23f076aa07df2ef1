// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System.Collections.Generic;
using BrimerelFisher.CommonCore.Data.Interfaces;

namespace BrimerelFisher.CommonCore.RawFileReader
{
    /// <summary>
    /// JSON shape of an instrument method stand-in file: { "Devices": { "&lt;device key&gt;": "&lt;method text&gt;" } }.
    /// </summary>
    internal class MethodFileDocument : IInstrumentMethodFileAccess
    {
        public Dictionary<string, string> Devices { get; set; }

        IReadOnlyDictionary<string, string> IInstrumentMethodFileAccess.Devices => Devices;
    }
}
