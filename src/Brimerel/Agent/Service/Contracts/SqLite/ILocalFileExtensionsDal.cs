/*
 * Declares stored file extensions with single and bulk insert and a full delete, plus checks
 * whether one extension or a string of file names is flagged risky.
 */
using System.Collections.Generic;
using Brimerel.ICSCommon.Model;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalFileExtensionsDal.</summary>
    public interface ILocalFileExtensionsDal
    {
        int InsertFileExtension(FileExtension fileExtension);
        int InsertFileExtensions(List<FileExtension> fileExtensions);
        int DeleteAllFileExtensions();
        bool IsFileExtensionDangerous(string extension);
        bool CheckForRiskyFileExtensions(string fileNamesString);
    }
}
