/*
 * Reads instrument method files and raw files to report which devices a method uses, whether the
 * simulated mass spec is among them, and the run duration text from the raw file. One static
 * ObjectFactory, built by the static field initializer, handles every method-file open. Raw files
 * are opened per call through RawFileReaderAdapter and disposed before the method returns.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BrimerelFisher.CommonCore.Data;
using BrimerelFisher.CommonCore.Data.Interfaces;
using BrimerelFisher.CommonCore.RawFileReader;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class InstMethodAccess
    {
        #region Static fields

        private const string SimulationMS = "SimulationMS";

        #endregion

        #region Readers

        /// <summary>
        /// CreateReader calls Initialize before returning, so the stored factory is already
        /// initialized when OpenFile is first used.
        /// </summary>
        private static readonly ObjectFactory<IInstrumentMethodFileAccess> InstMethReader = CreateReader();

        private static ObjectFactory<IInstrumentMethodFileAccess> CreateReader()
        {

            var instMethReader = new ObjectFactory<IInstrumentMethodFileAccess>(
                ".meth",
                "BrimerelFisher.CommonCore.RawFileReader.InstrumentMethodFileReader",
                "BrimerelFisher.CommonCore.RawFileReader.dll", "OpenMethod", false
                );

            instMethReader.Initialize();
            return instMethReader;
        }

        private static IInstrumentMethodFileAccess OpenInstMethodReader(string fileName)
        {
            return InstMethReader.OpenFile(fileName);
        }
        #endregion

        #region Public methods

        /// <summary>
        /// Returns the device keys in the order the Devices collection enumerates them; a method
        /// with no devices gives an empty list.
        /// </summary>
        public static List<string> ReadInstruments(string fileName)
        {
            // Open the method file for reading
            IInstrumentMethodFileAccess brimerelInterface = OpenInstMethodReader(fileName);

            var deviceNames = new List<string>();

            //  Get the list of instruments in the method
            foreach (var currentInstrument in brimerelInterface.Devices)
            {
                deviceNames.Add(currentInstrument.Key);
            }
            return deviceNames;
        }

        /// <summary>
        /// True as soon as a device key equals "SimulationMS" exactly, case-sensitive; false when
        /// no key matches.
        /// </summary>
        public static bool IsMSSimulator(string fileName)
        {
            // Open the method file for reading
            IInstrumentMethodFileAccess brimerelInterface = OpenInstMethodReader(fileName);

            //  Get the list of instruments in the method
            foreach (var currentInstrument in brimerelInterface.Devices)
            {
                if (currentInstrument.Key == SimulationMS)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the captured number as text, not parsed, from the first instrument method whose
        /// text matches. Returns null when the file cannot be opened, has no methods, or no method
        /// matches. The finally block disposes the raw file on every path, including the early
        /// returns.
        /// </summary>
        public static string ReadInstrumentMethodRunDuration(string fileName)
        {
            IRawDataPlus rawFile = null;
            try
            {
                rawFile = RawFileReaderAdapter.FileFactory(fileName);
                if (rawFile == null)
                {
                    return null;
                }

                int numberOfMethods = rawFile.InstrumentMethodsCount;

                // Groups[1] is the number that follows "Method Duration" on its line, so
                // "\nMethod Duration (min): 12.00" gives "12.00".
                Regex rx = new Regex("\\nMethod Duration[^\\d\\n]*([\\d.]+)");

                // Methods are scanned in index order. The pattern needs a newline before "Method
                // Duration", so a match at the very start of a method's text is not found.
                for (int i = 0; i < numberOfMethods; ++i)
                {
                    string tempMethods = rawFile.GetInstrumentMethod(i);
                    Match match = rx.Match(tempMethods);
                    if (match.Success)
                    {
                        return match.Groups[1].Value;
                    }
                }
            }
            finally
            {
                rawFile?.Dispose();
            }

            return null;
        }

        #endregion
    }
}
