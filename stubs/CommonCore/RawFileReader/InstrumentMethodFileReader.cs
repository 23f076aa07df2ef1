// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using BrimerelFisher.CommonCore.Data.Interfaces;
using Newtonsoft.Json;

namespace BrimerelFisher.CommonCore.RawFileReader
{
    /// <summary>
    /// Loaded by name through ObjectFactory. Opens an instrument method file (a JSON stand-in, see
    /// README.md); a file that can't be read gives a method with no devices.
    /// </summary>
    public class InstrumentMethodFileReader
    {
        public IInstrumentMethodFileAccess OpenMethod(string fileName)
        {
            MethodFileDocument method = null;
            try
            {
                method = JsonConvert.DeserializeObject<MethodFileDocument>(JsonRawFile.ReadShared(fileName));
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException
                                       || ex is ArgumentException || ex is NotSupportedException)
            {
            }

            method = method ?? new MethodFileDocument();
            method.Devices = method.Devices ?? new Dictionary<string, string>();
            return method;
        }
    }
}
