/*
 * Writes objects to disk as indented JSON and reads them back. SaveJsonFileToDisk serializes with
 * camel-cased property names and enums written as their names, creates the target folder if
 * needed, then writes the file. LoadJsonFile reads from the given folder, or from
 * ICAgentPaths.SettingsPath() when none is given, and returns null instead of throwing when the
 * file is absent.
 */
using System.IO;
using Newtonsoft.Json;
using Brimerel.Adapt.BaseModel;
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.AgentServiceManifest
{
    public static class SimpleJsonFileUtil
    {
        public static void SaveJsonFileToDisk(object obj, string folder, string fileName)
        {
            var fullFilePath = Path.Combine(folder, fileName);
            var settings = new JsonSerializerSettings()
            {
                Formatting = Formatting.Indented,
                ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver(),
                Converters = { new Newtonsoft.Json.Converters.StringEnumConverter() }
            };

            var jsonString = JsonConvert.SerializeObject(obj, settings);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // WriteAllText replaces any existing file of that name.
            File.WriteAllText(fullFilePath, jsonString);
        }

        public static T LoadJsonFile<T>(string fileName, string folder = null) where T : class
        {
            if (folder == null) {
                folder = ICAgentPaths.SettingsPath();
            }
            var fullFilePath = Path.Combine(folder, fileName);
            if (!File.Exists(fullFilePath))
            {
                return null;
            }

            return JsonSerializeHelper.Deserialize<T>(File.ReadAllText(fullFilePath));
        }
    }

}
