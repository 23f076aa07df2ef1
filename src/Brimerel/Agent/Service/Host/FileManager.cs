/*
 * Thin wrappers over System.IO and System.Diagnostics. Each method makes one framework call and
 * adds no checks, so null or malformed paths throw just as the framework would.
 */
using System.Diagnostics;
using System.IO;
using Brimerel.Agent.Service.Contracts;

namespace Brimerel.Agent.Service.Host
{
    /// <summary>File system access for the detection of installed software.</summary>
    public class FileManager : IFileManager, IPathManager
    {
        public FileInfo GetFileInfo(string path)
        {
            // The file does not need to exist here; callers must check Exists before reading its
            // size or dates.
            return new FileInfo(path);
        }

        public FileVersionInfo GetVersionInfo(string fileName)
        {
            return FileVersionInfo.GetVersionInfo(fileName);
        }

        public string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }
    }
}
