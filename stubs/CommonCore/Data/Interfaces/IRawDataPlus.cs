// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System;
using System.Collections.Generic;
using BrimerelFisher.CommonCore.Data.Business;

namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    /// <summary>
    /// A raw file. Scan-related members (RunHeaderEx, GetFilters, ScanEvents, GetChromatogramData)
    /// work on the selected instrument, the first one until SelectInstrument is called.
    /// </summary>
    public interface IRawDataPlus : IDisposable
    {
        string FileName { get; }
        bool IsOpen { get; }
        bool IsError { get; }
        bool InAcquisition { get; }
        DateTime CreationDate { get; }
        string CreatorId { get; }
        SampleInformation SampleInformation { get; }
        string[] UserLabel { get; }

        int InstrumentCount { get; }
        Device GetInstrumentType(int index);
        int GetInstrumentCountOfType(Device type);
        void SelectInstrument(Device instrumentType, int instrumentIndex);

        IRunHeader RunHeaderEx { get; }
        IScanEvents ScanEvents { get; }
        IReadOnlyList<IScanFilter> GetFilters();
        IChromatogramData GetChromatogramData(IChromatogramSettings[] settings, int startScan, int endScan);

        int InstrumentMethodsCount { get; }
        string GetInstrumentMethod(int index);
        string[] GetAllInstrumentNamesFromInstrumentMethod();
        string[] GetAllInstrumentFriendlyNamesFromInstrumentMethod();

        void RefreshViewOfFile();
    }
}
