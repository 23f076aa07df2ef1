// Stand-in for the raw-file and instrument-method reader library (outside this program); see README.md.
using System;
using System.Text.RegularExpressions;

namespace BrimerelFisher.CommonCore.Data
{
    /// <summary>
    /// Formats an enum name for display by splitting its words: "NotConnected" gives "Not Connected",
    /// "UVDetector" gives "UV Detector"; acronyms such as "MS" stay whole.
    /// </summary>
    public static class EnumFormat
    {
        private static readonly Regex WordBoundary = new Regex("(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])");

        public static string ToString(Enum value)
        {
            if (value == null)
                return string.Empty;
            return WordBoundary.Replace(value.ToString(), " ");
        }
    }
}
