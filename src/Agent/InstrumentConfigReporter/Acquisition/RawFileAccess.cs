/*
 * Opens raw data files through the reader library and pulls out either a slice of the live
 * total-ion chromatogram or a summary of run metadata. ReadChroDataHelper works on a reader the
 * caller owns and keeps open across calls, reading only scans past the last one read.
 * DoUploadRawFile and ReadRawFileMetadata open their own reader from a file name and dispose it
 * before returning. Both consult the same user label through GetUserLabelText, treating the texts
 * "1" and "skip" as a request not to upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrimerelFisher.CommonCore.Data;
using BrimerelFisher.CommonCore.Data.Business;
using BrimerelFisher.CommonCore.Data.FilterEnums;
using BrimerelFisher.CommonCore.Data.Interfaces;
using BrimerelFisher.CommonCore.RawFileReader;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class RawFileAccess
    {
        /// <summary>
        /// Label name looked up case-insensitively among the file's user labels; the sample's user
        /// text at the same index decides whether the file is excluded.
        /// </summary>
        private const string UserLabel_DoNotUpload = "DoNotUpload";

        /// <summary>
        /// Returns null only when raw is null; otherwise returns a result whose WarningMessage says
        /// why no data was read, or whose ChromatogramData holds the new points. The reader is not
        /// disposed here, so the caller can reuse it on the next poll.
        /// </summary>
        public static RawFileChroDataReadResult ReadChroDataHelper(
            IRawDataPlus raw,
            int? lastReadScan,
            string acqSampleId)

        {
            var result = new RawFileChroDataReadResult();

            if (raw == null)
            {
                result.WarningMessage = "Rawfile is null";
                return null;
            }

            // Refreshes the reader's view so a file still being written shows its latest scans
            // before the open, error and acquisition checks are made.
            raw.RefreshViewOfFile();
            if (!raw.IsOpen || raw.IsError)
            {
                result.WarningMessage = "Rawfile.IsError=true";
                return result;
            }

            // A file that is no longer acquiring stops the read here, so callers see
            // RawFileIsAcquiring false and no chromatogram.
            result.RawFileIsAcquiring = raw.InAcquisition;
            if (!result.RawFileIsAcquiring)
            {
                result.WarningMessage = "Rawfile is not in acquisition";
                return result;
            }


            // The chromatogram and run header values below come from the first mass spectrometer
            // device, so it must be selected before they are read.
            raw.SelectInstrument(Device.MS, 1);
            var chromatogramSettings = new IChromatogramSettings[] {
                new ChromatogramTraceSettings
                {
                    Trace = TraceType.TIC
                }
            };


            var runHeader = raw.RunHeaderEx;

            // Reading resumes one past the last scan already read: null gives scan 1, and 120
            // gives 121. If the header's last spectrum is still 120, firstScan exceeds lastScan
            // and no chromatogram is set, though the header fields below are still filled.
            int firstScan = (lastReadScan ?? 0) + 1;
            int lastScan = runHeader.LastSpectrum;

            result.LastSpectrumScan = lastScan;
            result.StartTime = runHeader.StartTime;
            result.ExpectedRunTime = runHeader.ExpectedRunTime;
            result.RawFileName = raw.FileName;



            if (firstScan <= lastScan)
            {
                // Only one TIC trace was requested, so index 0 of the positions and intensities
                // arrays holds its retention times and intensities.
                var chroData = raw.GetChromatogramData(chromatogramSettings, firstScan, lastScan);
                var chromatogramData = new Brimerel.ICSCommon.Model.Inst.ChromatogramData
                {
                    TimesArray = chroData.PositionsArray[0],
                    IntensitiesArray = chroData.IntensitiesArray[0]
                };
                result.ChromatogramData = chromatogramData;
            }

            return result;

        }

        /// <summary>
        /// Opens the file itself and disposes it on return. reasonForDoNotUpload is null exactly
        /// when the method returns true; an unopened or failed file and the label texts "1" or
        /// "skip" all return false.
        /// </summary>
        public static bool DoUploadRawFile(string fileName, out string reasonForDoNotUpload)
        {

            using (var reader = RawFileReaderAdapter.FileFactory(fileName))
            {
                if (reader == null || !reader.IsOpen || reader.IsError)
                {
                    reasonForDoNotUpload = "IsError=true";
                    return false;
                }

                var userLabel = GetUserLabelText(reader, UserLabel_DoNotUpload);
                if (userLabel != null)
                {
                    if (userLabel.UserText == "1")
                    {
                        reasonForDoNotUpload = "header.DoNotUpload=1";
                        return false;
                    }


                    if (userLabel.UserText == "skip")
                    {
                        reasonForDoNotUpload = "header.DoNotUpload=1";
                        return false;
                    }
                }

                reasonForDoNotUpload = null;
                return true;
            }

        }


        /// <summary>
        /// Finds the first user label matching the name regardless of case and pairs its index with
        /// the sample's user text at that index. Returns null when there are no labels or no match;
        /// UserText is null when the text array is too short, for example three texts and a match
        /// at index 4.
        /// </summary>
        private static UserLabelText GetUserLabelText(
            IRawDataPlus raw, string userLabel)
        {
            if (raw.UserLabel == null || raw.UserLabel.Length == 0)
                return null;

            var userLabelIndex = raw.UserLabel.FirstIndexMatch(m => string.Equals(m, userLabel, StringComparison.OrdinalIgnoreCase), false);
            if (userLabelIndex < 0)
                return null;

            return new UserLabelText
            {
                Index = userLabelIndex,
                UserText = raw.SampleInformation.UserText.Length - 1 < userLabelIndex ? null : raw.SampleInformation.UserText[userLabelIndex]
            };

        }

        /// <summary>
        /// The result starts with DoNotUpload set to true, so an early return on an unreadable file
        /// or a DoNotUpload label leaves the file excluded with a reason. The reader is opened here
        /// and disposed in the finally block on every path, while exceptions still propagate to the
        /// caller.
        /// </summary>
        public static RawFileMetaDataResult ReadRawFileMetadata(string rawfileName, bool considerDoNotUploadLabel)
        {
            var result = new RawFileMetaDataResult
            {
                DoNotUpload = true
            };

            IRawDataPlus raw = null;

            try
            {
                raw = RawFileReaderAdapter.FileFactory(rawfileName);

                if (raw == null || !raw.IsOpen || raw.IsError)
                {
                    result.DoNotUploadReason = "IsError=true";
                    return result;
                }

                if (considerDoNotUploadLabel)
                {
                    var labelText = GetUserLabelText(raw, UserLabel_DoNotUpload);
                    if (labelText != null)
                    {
                        if (labelText.UserText == "1"
                            || labelText.UserText == "skip")
                        {
                            result.DoNotUploadReason = "UserLabel DoNotUpload=1";
                            return result;
                        }
                    }
                }

                // From here on the file counts as uploadable; the remaining steps only fill in
                // descriptive fields.
                result.DoNotUpload = false;


                // Formats the creation date to the minute in 24-hour form and appends the local
                // time zone id after a space; the date itself is not converted.
                string timeZoneId = TimeZoneInfo.FindSystemTimeZoneById(TimeZoneInfo.Local.Id).Id;
                result.AcquisitionDateTimeStr = raw.CreationDate.ToString("yyyy-MM-dd HH:mm") + 
                    " " + timeZoneId;

                result.SampleType = raw.SampleInformation.SampleType.ToString();
                result.InstrumentMethod = FileNameFromFullPath(raw.SampleInformation.InstrumentMethodFile);

                result.ConfiguredInstruments = raw.GetAllInstrumentFriendlyNamesFromInstrumentMethod();

                // Both helpers select the first mass spectrometer device again and return false
                // when the file has none.
                result.HasMs1Scans = GetHasMs1Scans(raw);
                result.FullScan = GetIsFullScan(raw);
                // Run duration is the header's end time rounded to two decimals, so 59.996 becomes
                // 60.0.
                result.RunDuration = Math.Round(raw.RunHeaderEx.EndTime, 2);
                result.CreatorId = raw.CreatorId;
                result.ScanEventCount = raw.ScanEvents.ScanEvents;
                result.UserLabelValues = GetUserLabelValues(raw);

            }
            finally
            {
                raw?.Dispose();
            }


            return result;

        }

        /// <summary>
        /// Builds a map from "ul-" plus each lowercased label name to its user text, skipping blank
        /// texts. Any exception, such as a text array shorter than the label array or two labels
        /// that lowercase to the same key, makes it return null instead of a partial map.
        /// </summary>
        private static Dictionary<string, string> GetUserLabelValues(IRawDataPlus raw)
        {
            try
            {
                var values = new Dictionary<string, string>();
                for (var i = 0; i < raw.UserLabel.Length; i++)
                {
                    var name = raw.UserLabel[i].ToLower();
                    var value = raw.SampleInformation.UserText[i];

                    if (string.IsNullOrWhiteSpace(value))
                        continue;

                    values.Add("ul-" + name, value);
                }
                return values;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Keeps the text after the last backslash, so a path ending in \Methods\Run.meth yields
        /// Run.meth. A string with no backslash is returned whole, because LastIndexOf gives -1 and
        /// the substring starts at 0.
        /// </summary>
        private static string FileNameFromFullPath(string fullFileName)
        {
            if (fullFileName == null)
                return null;
            return fullFileName.Substring(fullFileName.LastIndexOf('\\') + 1);
        }

        /// <summary>
        /// True when any scan filter of the first mass spectrometer device is a first-order MS
        /// scan.
        /// </summary>
        private static bool GetHasMs1Scans(IRawDataPlus raw)
        {
            bool hasms1Scans = false;

            if (raw.GetInstrumentCountOfType(Device.MS) > 0)
            {
                raw.SelectInstrument(Device.MS, 1);

                hasms1Scans = raw.GetFilters().Any(f => f.MSOrder == MSOrderType.Ms);
            }
            return hasms1Scans;
        }

        /// <summary>
        /// True when any scan filter on that device uses full scan mode; the result field is
        /// nullable, but this method always yields a value.
        /// </summary>
        private static bool GetIsFullScan(IRawDataPlus raw)
        {
            bool isFullScan = false;

            if (raw.GetInstrumentCountOfType(Device.MS) > 0)
            {
                raw.SelectInstrument(Device.MS, 1);

                isFullScan = raw.GetFilters().Any(f => f.ScanMode == ScanModeType.Full);
            }
            return isFullScan;
        }

        /// <summary>
        /// Joins with ", " the instrument method names of every mass spectrometer, analog, UV and
        /// PDA device, falling back to the device type name when the method lists fewer names than
        /// devices. The one fixed name compared here is left out, and null is returned when nothing
        /// qualifies.
        /// </summary>
        private static string GetDetector(IRawDataPlus raw)
        {
            string detector = null;
            var instrumentNames = raw.GetAllInstrumentNamesFromInstrumentMethod();
            for (int i = 0; i < raw.InstrumentCount; ++i)
            {
                var device = raw.GetInstrumentType(i);
                if (device == Device.MS || device == Device.MSAnalog || device == Device.Analog || device == Device.UV || device == Device.Pda)
                {
                    var instrumentName = instrumentNames.Length > i ? instrumentNames[i] : device.ToString();
                    if (instrumentName != "SiiXcalibur")
                    {
                        if (detector != null)
                            detector += ", ";
                        detector += instrumentName;
                    }
                }

            }
            return detector;
        }

    }
}
