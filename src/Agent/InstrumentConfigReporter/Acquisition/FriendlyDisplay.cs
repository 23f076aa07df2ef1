/*
 * Converts acquisition enums, device descriptions and run summaries into display text, image file
 * names and dashboard status colors. Most members are plain lookups.
 * GetInstrumentDescriptionDisplay chains the TrimEnd extension and RemoveOccurance to clean a
 * description before its table lookup, and GetInstrumentStatus produces the words that
 * GetProcessStatusColor turns into colors. Values without a specific mapping fall back to the
 * enum's formatted name, the input unchanged, "UNKNOWN" or "GRAY", depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BrimerelFisher.CommonCore.Data;
using BrimerelFisher.Foundation.Acquisition;
using BrimerelFisher.Foundation.Configuration;
using Brimerel.ICSCommon.Model.Inst;
using MyStrings = Brimerel.ICSCommon.Model.ICSCommonStrings;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public static class FriendlyDisplay
    {
        #region RunManagerRunStateDisplay

        /// <summary>
        /// Starts from EnumFormat's name for the state and replaces it only for the listed states,
        /// so any other state is shown by that name.
        /// </summary>
        public static string GetRunManagerRunStateDisplay(this RunState runState)
        {
            string s = EnumFormat.ToString(runState);
            switch (runState)
            {

                case RunState.AcqCtrlDeviceStartedWaitContactClosure:

                    s = "Control Device Started (Wait Contact Closure)";

                    break;


                case RunState.AcqCtrlDeviceStartedWaitMethodReady:

                    s = "Control Device Started (Wait Method Ready)";

                    break;


                case RunState.AcqCtrlDeviceStartedWaitStartMaster:

                    s = "Control Device Started (Wait Start Master)";

                    break;


                case RunState.AcqDevicesWaitingPostRun:

                    s = "Waiting For Devices (Post Run)";

                    break;


                case RunState.FilledReadyToDownload:

                    s = "Ready To Download";

                    break;


                case RunState.GettingReady:

                    s = "Devices Are Getting Ready";

                    break;


                case RunState.DevicesWaitingToStart:

                    s = "Waiting For Devices (Wait Ready)";

                    break;


                case RunState.AcqDevicesWaitingAbort:

                    s = "Waiting For Devices (Abort)";

                    break;
            }
            return s;
        }
        #endregion

        #region InstrumentDescriptionDisplay

        /// <summary>
        /// Returns "" for null or whitespace input. A description ending in " - Orbitrap MS" is
        /// trimmed and returned at once, skipping the table. Otherwise the first " (2)", with its
        /// leading space, is removed and the result is matched exactly and case-sensitively against
        /// the table. For example, "TriPlus 500 (2)" becomes "TriPlus 500" and then "TriPlus 500
        /// Autosampler".
        /// </summary>
        public static string GetInstrumentDescriptionDisplay(this string foundationDescription)
        {
            if (string.IsNullOrWhiteSpace(foundationDescription))
            {
                return "";
            }
            if (!string.IsNullOrWhiteSpace(foundationDescription) && foundationDescription.EndsWith(" - Orbitrap MS"))
            {
                // Temporarily work around Foundation adding " - Orbitrap MS" to the device description strings
                return foundationDescription.TrimEnd(" - Orbitrap MS", StringComparison.OrdinalIgnoreCase);
            }
            if (!string.IsNullOrWhiteSpace(foundationDescription) && foundationDescription.Contains("(2)"))
            {
                // Temporarily work around Foundation adding " (2)" to the device description strings
                foundationDescription = RemoveOccurance(foundationDescription, " (2)");
            }
            switch (foundationDescription)
            {
                case "Simulation MS":
                    return "MS Simulator";
                case "Brimerel Scientific SII for Xcalibur":
                    return "Brimerel SII";
                case "Q Exactive Focus - Orbitrap MS":
                    return "Q Exactive Focus";
                case "Q Exactive Plus - Orbitrap MS":
                    return "Q Exactive Plus";
                case "Q Exactive - Orbitrap MS":
                    return "Q Exactive";
                case "TRACE 1300 Series GC":
                    return "TRACE1300/1310";
                case "AI/AS 1310":
                    return "Brimerel.Brimerel.AIAS1310";
                case "Q Exactive GC - Orbitrap MS":
                    return "Q Exactive GC";
                case "TriPlus 500":
                    return "TriPlus 500 Autosampler";
                case "TriPlus RSH Autosampler":
                    return "Brimerel.TriPlusRSH";
                default:
                    return foundationDescription;
            }
        }

        /// <summary>
        /// Removes only the first occurrence and returns the source as is when there is none; "A
        /// (2) (2)" becomes "A (2)".
        /// </summary>
        public static string RemoveOccurance(string sourceString, string removeString)
        {
            int index = sourceString.IndexOf(removeString);
            if (index >= 0)
            {
                return sourceString.Remove(index, removeString.Length);
            }
            return sourceString;
        }

        /// <summary>
        /// Removes one trailing copy of the suffix when it matches under the given comparison. A
        /// null input or suffix returns the input unchanged. For example, "Q Exactive - Orbitrap
        /// MS" becomes "Q Exactive".
        /// </summary>
        public static string TrimEnd(this string input, string suffixToRemove, StringComparison comparisonType)
        {
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove, comparisonType)) return input.Substring(0, input.Length - suffixToRemove.Length);
            return input;
        }

        /// <summary>
        /// Same pattern as the run-state version: EnumFormat's name unless the status has its own
        /// text below.
        /// </summary>
        public static string GetDeviceStatusDisplay(this DeviceStatus status)
        {
            string s = EnumFormat.ToString(status);
            switch (status)
            {
                case DeviceStatus.FilledReadyToDownload:

                    s = "Ready to download";

                    break;


                case DeviceStatus.GettingReady:

                    s = "Preparing for run";

                    break;


                case DeviceStatus.Ready:

                    s = "Ready for run";

                    break;


                case DeviceStatus.AcqCtrlDeviceStartedWaitContactClosure:

                    s = "Waiting for contact closure";

                    break;


                case DeviceStatus.NotConnected:

                    s = "Not connected";

                    break;


                case DeviceStatus.DirectControl:

                    s = "Direct control";

                    break;

            }
            return s;
        }

        /// <summary>
        /// No overrides here; every device type is shown by EnumFormat's name.
        /// </summary>
        public static string InstrumentTypeDisplay(DeviceType deviceType)
        {
            return EnumFormat.ToString(deviceType);
        }

        /// <summary>
        /// Takes the first mass spec from InstConfigured.FirstMassSpec and tests its lowercased
        /// description, or in two cases its Id, against substrings in order. The first hit wins, so
        /// a specific name must stay above its general form: gc 240 before gc, fusion lumos before
        /// fusion, and numbered Exploris models before plain Exploris. Returns "ms.png" when
        /// nothing matches, and "" when there is no mass spec or any exception occurs.
        /// </summary>
        public static string GetImageName(List<InstConfigured> instConfigured)
        {
            string firstMassSpecImageName = string.Empty;
            try
            {
                InstConfigured firstMassSpec = InstConfigured.FirstMassSpec(instConfigured);
                if (firstMassSpec != null)
                {
                    string massSpectype = firstMassSpec.Description.ToLower();
                    string massSpecId = firstMassSpec.Id.ToLower();

                    if (massSpectype.Contains("quantis"))
                    {
                        firstMassSpecImageName = "TSQQuantis.png";
                    }
                    else if (massSpectype.Contains("altis"))
                    {
                        firstMassSpecImageName = "TSQAltis.png";
                    }
                    else if (massSpectype.Contains("fortis"))
                    {
                        firstMassSpecImageName = "TSQFortis.png";
                    }
                    else if (massSpectype.Contains("quantiva"))
                    {
                        firstMassSpecImageName = "Quantiva.png";
                    }
					else if (massSpectype.Contains("orbitrap exploris gc 240")) //240 variant needs check first
                    {
                        firstMassSpecImageName = "OrbitrapExplorisGC240.png";
                    }
                    else if (massSpectype.Contains("orbitrap exploris gc"))
                    {
                        firstMassSpecImageName = "OrbitrapExplorisGC.png";
                    }
                    else if (massSpectype.Contains("gc"))
                    {
                        firstMassSpecImageName = "GCMS.png";
                    }
                    else if (massSpectype.Contains("exactive"))
                    {
                        firstMassSpecImageName = "Exactive.png";
                    }
                    else if (massSpecId.Contains("durandal"))
                    {
                        firstMassSpecImageName = "TSQVantage.png";
                    }
                    else if (massSpectype.Contains("orbitrap fusion lumos"))
                    {
                        firstMassSpecImageName = "OrbitrapFusionLumos.png";
                    }
                    else if (massSpectype.Contains("orbitrap id-x"))
                    {
                        firstMassSpecImageName = "OrbitrapIDX.png";
                    }
                    else if (massSpectype.Contains("endura"))
                    {
                        firstMassSpecImageName = "Endura.png";
                    }
                    else if (massSpectype.Contains("orbitrap fusion"))
                    {
                        firstMassSpecImageName = "OrbitrapFusion.png";
                    }
                    else if (massSpecId.Contains("tsq8"))
                    {
                        firstMassSpecImageName = "TSQ8000PA.png";
                    }
                    else if (massSpectype.Contains("simulator"))
                    {
                        firstMassSpecImageName = "Simulator.png";
                    }
                    else if (massSpectype.Contains("orbitrap eclipse"))
                    {
                        firstMassSpecImageName = "OrbitrapEclipse.png";
                    }
                    else if (massSpectype.Contains("orbitrap exploris 480"))
                    {
                        firstMassSpecImageName = "Exploris480.png";
                    }
                    else if (massSpectype.Contains("orbitrap exploris 240"))
                    {
                        firstMassSpecImageName = "Exploris240.png";
                    }
                    else if (massSpectype.Contains("orbitrap exploris 120"))
                    {
                        firstMassSpecImageName = "Exploris120.png";
                    }
                    else if (massSpectype.Contains("orbitrap exploris"))
                    {
                        // Exploris models not matched above fall back to the 480 image.
                        firstMassSpecImageName = "Exploris480.png";
                    }
                    else
                    {
                        firstMassSpecImageName = "ms.png";
                    }
                }
            }
            catch (Exception e) { }
            return firstMassSpecImageName;
        }

        public static bool GetImageTypeIsLandscape(string firstMassSpecImageName)
        {
            // Exact, case-sensitive match against the six wide images; any other name, including
            // "", counts as not landscape.
            if (firstMassSpecImageName == "OrbitrapFusionLumos.png"
                || firstMassSpecImageName == "OrbitrapFusion.png"
                || firstMassSpecImageName == "OrbitrapIDX.png"
                || firstMassSpecImageName == "OrbitrapExplorisGC.png"
                || firstMassSpecImageName == "OrbitrapExplorisGC240.png"
                || firstMassSpecImageName == "GCMS.png")
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only a type exactly equal to "Unknown" is replaced; any other type, including null,
        /// comes back unchanged. The replacement is derived from the lowercased display name by
        /// substring tests for sampler, pump and column, in that order, then exact detector names,
        /// else "Other". A null display name gives null. For example, "Column Oven" gives "Column".
        /// </summary>
        public static string GetSiiTypeWhenUnkown(string type, string displayName)
        {
            if (string.Equals(type, "Unknown"))
            {
                if (displayName != null)
                {
                    string simplifiedDisplayName = displayName.ToLower();
                    if (simplifiedDisplayName.Contains("sampler"))
                    {
                        type = "AS"; // CAS SRV-865 
                    }
                    else if (simplifiedDisplayName.Contains("pump"))
                    {
                        type = "Pump";
                    }
                    else if (simplifiedDisplayName.Contains("column"))
                    {
                        type = "Column";
                    }
                    else if ((simplifiedDisplayName == "UV".ToLower()) || (simplifiedDisplayName == "VWD".ToLower()) || (simplifiedDisplayName == "PDA".ToLower()) || (simplifiedDisplayName == "DAD".ToLower()))
                    {
                        // Returns the caller's original casing, so both "uv" and "UV" match but
                        // each comes back as given.
                        type = displayName; // CAS SRV-863 // CAS SRV-766 - "UV" is the most pervasive detector, I'm not sure we have a new UV image, so there it is.
                    }
                    else
                    {
                        type = "Other";
                    }
                }
                else
                {
                    type = null;
                }
            }

            return type;
        }
        #endregion

        #region Cloud Service Status

        /// <summary>
        /// Maps the summary to the upper-case words that GetProcessStatusColor recognizes; any
        /// unlisted value also gives "UNKNOWN".
        /// </summary>
        public static string GetInstrumentStatus(RunStateSummary runStatus)
        {
            switch (runStatus)
            {
                case RunStateSummary.Ready: return "READY";
                case RunStateSummary.Error: return "ERROR";
                case RunStateSummary.Running: return "RUNNING";
                case RunStateSummary.Unknown: return "UNKNOWN";
                case RunStateSummary.Paused: return "PAUSED";
                default: return "UNKNOWN";
            }
        }

        /// <summary>
        /// The comparison ignores case. Only READY, RUNNING and ERROR get a color other than GRAY,
        /// so PAUSED, UNKNOWN, OFFLINE and DISABLED all show gray. For example, "Error" becomes
        /// "ERROR" and maps to RED.
        /// </summary>
        public static string GetProcessStatusColor(string runStatusSummary)
        {
            if (string.IsNullOrWhiteSpace(runStatusSummary))
            {
                return "GRAY";
            }

            switch (runStatusSummary.ToUpper())
            {
                case "READY": return "GREEN";
                case "RUNNING": return "BLUE";
                case "ERROR": return "RED";
                case "UNSPECIFIED": return "GRAY";
                case "OFFLINE": return "GRAY";
                case "NO INSTRUMENT": return "GRAY";
                default: return "GRAY";
            }
        }
        #endregion
    }
}
