// Stand-in helper for the cloud and the agent modules outside this program: records each call and reads answers from a data file; see README.md.
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Brimerel.Agent.Service.Stubs
{
    /// <summary>
    /// Appends each call as one JSON line to the file of app setting CloudRecordFile, and answers from the
    /// JSON data file of app setting CloudDataFile (re-read on each call, keyed by method name).
    /// </summary>
    public static class CloudRecorder
    {
        private static readonly object RecordLock = new object();

        public static void Record(string call, object request)
        {
            var line = JsonConvert.SerializeObject(new { Time = DateTime.UtcNow, Call = call, Request = request });
            lock (RecordLock)
            {
                File.AppendAllText(Setting("CloudRecordFile", "cloud-record.jsonl"), line + Environment.NewLine);
            }
        }

        /// <summary>The data entry named so, or null when there is no data file or no such entry.</summary>
        public static JToken Answer(string name)
        {
            var file = Setting("CloudDataFile", "cloud-data.json");
            if (!File.Exists(file))
            {
                return null;
            }
            var data = JObject.Parse(File.ReadAllText(file));
            var entry = data[name];
            return entry == null || entry.Type == JTokenType.Null ? null : entry;
        }

        private static string Setting(string key, string fallback)
        {
            var value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? fallback : value;
        }
    }
}
