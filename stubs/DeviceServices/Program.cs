// Stand-in for the TNG and the Chromeleon/GC device-integration services (devices outside this program); see README.md.
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DeviceServices
{
    /// <summary>
    /// Serves each service named in the data file (argument, default device-services.json in the
    /// working directory) until the process is killed: TNG, CM (Chromeleon) and GC.
    /// </summary>
    public static class Program
    {
        private static readonly (string Name, string[] Urls)[] Defaults =
        {
            ("TNG", new[] { "http://127.0.0.1:42860/", "http://127.0.0.1:42861/" }),
            ("CM", new[] { "http://127.0.0.1:42862/" }),
            ("GC", new[] { "http://127.0.0.1:42863/" })
        };

        public static void Main(string[] args)
        {
            var dataFile = Path.GetFullPath(args.Length > 0 ? args[0] : "device-services.json");
            var data = JObject.Parse(File.ReadAllText(dataFile));
            var recorder = new Recorder((string)data["RecordFile"] ?? "device-services-record.jsonl");

            foreach (var (name, defaultUrls) in Defaults)
            {
                if (data[name] is JObject section)
                {
                    var urls = section["Urls"]?.Values<string>().ToArray() ?? defaultUrls;
                    new DeviceService(name, dataFile, recorder).Start(urls);
                    Console.WriteLine(name + " at " + string.Join(", ", urls));
                }
            }
            Console.WriteLine("Ready");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
