// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.Interfaces;
using Newtonsoft.Json;

namespace BrimerelFisher.CommonCore.RawFileReader
{
    /// <summary>
    /// A raw file read from its JSON stand-in. RefreshViewOfFile reads the file again, so a run can
    /// grow the file (more scans, InAcquisition false at the end); if the file can't be read at that
    /// moment the previous view stays.
    /// </summary>
    internal sealed class JsonRawFile : IRawDataPlus
    {
        private RawFileDocument _document;
        private int _selectedInstrument;
        private bool _disposed;

        public JsonRawFile(string fileName)
        {
            FileName = fileName;
            _document = TryRead(fileName);
        }

        public string FileName { get; }
        public bool IsOpen => _document != null && !_disposed;
        public bool IsError => _document == null;
        public bool InAcquisition => _document?.InAcquisition ?? false;
        public DateTime CreationDate => _document?.CreationDate ?? default(DateTime);
        public string CreatorId => _document?.CreatorId;
        public SampleInformation SampleInformation => _document?.SampleInformation ?? new SampleInformation();
        public string[] UserLabel => _document?.UserLabel ?? new string[0];

        public int InstrumentCount => Instruments.Count;

        public Device GetInstrumentType(int index)
        {
            return Instruments[index].DeviceType;
        }

        public int GetInstrumentCountOfType(Device type)
        {
            return Instruments.Count(i => i.DeviceType == type);
        }

        /// <summary>instrumentIndex counts from 1 among the instruments of that type.</summary>
        public void SelectInstrument(Device instrumentType, int instrumentIndex)
        {
            var instruments = Instruments;
            var found = 0;
            for (var i = 0; i < instruments.Count; i++)
            {
                if (instruments[i].DeviceType == instrumentType && ++found == instrumentIndex)
                {
                    _selectedInstrument = i;
                    return;
                }
            }
            throw new ArgumentOutOfRangeException(nameof(instrumentIndex),
                "No " + instrumentType + " instrument number " + instrumentIndex + " in " + FileName);
        }

        public IRunHeader RunHeaderEx
        {
            get
            {
                var scans = SelectedScans;
                return new RunHeader
                {
                    LastSpectrum = scans.Count,
                    StartTime = scans.Count > 0 ? scans[0].Time : 0,
                    EndTime = scans.Count > 0 ? scans[scans.Count - 1].Time : 0,
                    ExpectedRunTime = _document?.ExpectedRunTime ?? 0
                };
            }
        }

        public IScanEvents ScanEvents => new ScanEventsInfo { ScanEvents = GetFilters().Count };

        /// <summary>The distinct scan filters of the selected instrument's scans, in order of first use.</summary>
        public IReadOnlyList<IScanFilter> GetFilters()
        {
            return SelectedScans
                .Select(s => new { s.MSOrder, s.ScanMode })
                .Distinct()
                .Select(f => (IScanFilter)new ScanFilter { MSOrder = f.MSOrder, ScanMode = f.ScanMode })
                .ToList();
        }

        /// <summary>
        /// Scans startScan to endScan (numbered from 1, both included, clipped to the scans present)
        /// of the selected instrument, one entry per trace setting.
        /// </summary>
        public IChromatogramData GetChromatogramData(IChromatogramSettings[] settings, int startScan, int endScan)
        {
            if (settings == null)
                throw new ArgumentNullException(nameof(settings));

            var scans = SelectedScans;
            var first = Math.Max(startScan, 1);
            var last = Math.Min(endScan, scans.Count);
            var range = first <= last ? scans.Skip(first - 1).Take(last - first + 1).ToList() : new List<ScanDocument>();

            var result = new ChromatogramResult
            {
                PositionsArray = new double[settings.Length][],
                IntensitiesArray = new double[settings.Length][]
            };
            for (var i = 0; i < settings.Length; i++)
            {
                result.PositionsArray[i] = range.Select(s => s.Time).ToArray();
                result.IntensitiesArray[i] = TraceValues(settings[i], range);
            }
            return result;
        }

        public int InstrumentMethodsCount => Methods.Count;

        public string GetInstrumentMethod(int index)
        {
            return Methods[index].Text ?? string.Empty;
        }

        public string[] GetAllInstrumentNamesFromInstrumentMethod()
        {
            return Methods.Select(m => m.Name).ToArray();
        }

        /// <summary>The friendly name of each method's device, its name where none is given.</summary>
        public string[] GetAllInstrumentFriendlyNamesFromInstrumentMethod()
        {
            return Methods.Select(m => m.FriendlyName ?? m.Name).ToArray();
        }

        public void RefreshViewOfFile()
        {
            if (_disposed || _document == null)
                return;
            _document = TryRead(FileName) ?? _document;
        }

        public void Dispose()
        {
            _disposed = true;
        }

        internal static string ReadShared(string fileName)
        {
            // The acquisition may still be writing the file, so it is opened without locking others out.
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }

        private static double[] TraceValues(IChromatogramSettings setting, List<ScanDocument> scans)
        {
            switch (setting.Trace)
            {
                case TraceType.TIC:
                    return scans.Select(s => s.Intensity).ToArray();
                default:
                    throw new NotSupportedException("Trace type " + setting.Trace);
            }
        }

        private List<InstrumentDocument> Instruments => _document?.Instruments ?? new List<InstrumentDocument>();

        private List<InstrumentMethodDocument> Methods => _document?.InstrumentMethods ?? new List<InstrumentMethodDocument>();

        private List<ScanDocument> SelectedScans
        {
            get
            {
                var instruments = Instruments;
                if (_selectedInstrument >= instruments.Count)
                    return new List<ScanDocument>();
                return instruments[_selectedInstrument].Scans ?? new List<ScanDocument>();
            }
        }

        private static RawFileDocument TryRead(string fileName)
        {
            try
            {
                var document = JsonConvert.DeserializeObject<RawFileDocument>(ReadShared(fileName));
                if (document == null)
                    return null;
                document.SampleInformation = document.SampleInformation ?? new SampleInformation();
                document.SampleInformation.UserText = document.SampleInformation.UserText ?? new string[0];
                document.Instruments = document.Instruments?.Where(i => i != null).ToList();
                foreach (var instrument in document.Instruments ?? new List<InstrumentDocument>())
                    instrument.Scans = instrument.Scans?.Where(s => s != null).ToList();
                document.InstrumentMethods = document.InstrumentMethods?.Where(m => m != null).ToList();
                return document;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException
                                       || ex is ArgumentException || ex is NotSupportedException)
            {
                return null;
            }
        }
    }
}
