/*
 * Declares two file-system lookups: a path's FileInfo and a file's FileVersionInfo.
 */
using System.Diagnostics;
using System.IO;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>File system queries.</summary>
    public interface IFileManager
    {
        FileInfo GetFileInfo(string path);

        FileVersionInfo GetVersionInfo(string fileName);
    }
}
