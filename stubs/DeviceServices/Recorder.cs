// Stand-in for the TNG and the Chromeleon/GC device-integration services (devices outside this program); see README.md.
using System;
using System.IO;
using Newtonsoft.Json;

namespace DeviceServices
{
    /// <summary>Appends each request served and each callback made as one JSON line to the record file.</summary>
    public class Recorder
    {
        private readonly object _lock = new object();
        private readonly string _file;

        public Recorder(string file)
        {
            _file = Path.GetFullPath(file);
        }

        public void Record(object entry)
        {
            var line = JsonConvert.SerializeObject(entry);
            lock (_lock)
            {
                File.AppendAllText(_file, line + Environment.NewLine);
            }
        }
    }
}
