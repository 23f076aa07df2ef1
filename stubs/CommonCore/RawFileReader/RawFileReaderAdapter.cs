// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using BrimerelFisher.CommonCore.Data.Interfaces;

namespace BrimerelFisher.CommonCore.RawFileReader
{
    /// <summary>
    /// Opens a raw file (a JSON stand-in, see README.md). Never returns null: a file that can't be
    /// read gives a reader with IsOpen false and IsError true.
    /// </summary>
    public static class RawFileReaderAdapter
    {
        public static IRawDataPlus FileFactory(string fileName)
        {
            return new JsonRawFile(fileName);
        }
    }
}
