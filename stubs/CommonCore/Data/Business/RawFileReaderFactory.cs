// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using BrimerelFisher.CommonCore.Data.Interfaces;
using BrimerelFisher.CommonCore.RawFileReader;

namespace BrimerelFisher.CommonCore.Data.Business
{
    /// <summary>
    /// Opens a raw file that may still be written; RefreshViewOfFile picks up what was added.
    /// Never returns null: a file that can't be read gives a reader with IsError set.
    /// </summary>
    public static class RawFileReaderFactory
    {
        public static IRawDataPlus ReadFile(string fileName)
        {
            return new JsonRawFile(fileName);
        }
    }
}
