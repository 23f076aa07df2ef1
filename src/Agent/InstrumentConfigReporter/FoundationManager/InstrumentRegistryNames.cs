/*
 * String constants for instrument names and types. PluginLoader matches SII without regard to
 * case, and GetLatestDataFromSQLite sorts InstType_MassSpec entries first.
 */
namespace Agent.InstrumentConfigReporter.FoundationManager
{
    public class InstrumentRegistryNames
    {
        public const string TNGCalcium = "TNG-Calcium";
        public const string TNGHyperion = "TNG-Hyperion";
        public const string BrimerelExactive = "Brimerel Exactive";
        public const string SII = "SiiXcalibur";
        public const string TNGMerkur = "TNG-Merkur";

        public const string InstType_MassSpec = "MS";
    }
}
