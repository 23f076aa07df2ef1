// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System.Collections.Generic;

namespace BrimerelFisher.CommonCore.Data.Interfaces
{
    /// <summary>
    /// An instrument method file: its devices, device key to that device's method text, in file order.
    /// </summary>
    public interface IInstrumentMethodFileAccess
    {
        IReadOnlyDictionary<string, string> Devices { get; }
    }
}
