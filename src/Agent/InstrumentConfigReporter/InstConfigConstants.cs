/*
 * Shared string constants for the instrument configuration code: event source and instrument
 * identifiers, service event paths, authorization header parts and registry subkey paths read
 * under HKLM.
 */
namespace Agent.InstrumentConfigReporter {
  public static class InstConfigConstants {
    public const string EventSourceAcquisition = "Acquisition";

    public const string InstrumentSiiId = "SiiXcalibur";
    public const string InstrumentSiiNameDisplay = "Brimerel SII";

    public const string TNGServiceEventPath = "agent/inst/tng/events";
    public const string TNGSecureServiceEventPath = "agent/secure/inst/tng/events";

    public const string DISecureServiceEventPath = "agent/secure/inst/tng/events";

    /// <summary>
    /// Device key names appended to BrimerelRegistryKeyPath; TngConfigurationBootstrap reads each
    /// key's Version value, and KnownConfiguredManager compares stored instrument Ids with the
    /// three TNG names.
    /// </summary>
    public const string TNGCalcium = "TNG-Calcium";
    public const string TNGHyperion = "TNG-Hyperion";
    public const string TNGMerkur = "TNG-Merkur";
    public const string BrimerelExactive = "Brimerel Exactive";
    public const string InstType_MassSpec = "MS";

    public const string AuthorizationHeaderName = "Authorization";
    public const string AuthorizationHeaderValue = "Bearer {0}"; //Must have the space [ Bearer <access token> ]

    /// <summary>
    /// The trailing backslash lets callers append a device name directly, for example
    /// BrimerelRegistryKeyPath + TNGCalcium.
    /// </summary>
    public static string BrimerelRegistryKeyPath = @"SOFTWARE\WOW6432Node\Finnigan\XCalibur\Devices\";

    /// <summary>
    /// Unlike BrimerelRegistryKeyPath this ends without a backslash, so a subkey must be joined
    /// with a separator.
    /// </summary>
    public static string BrimerelScientificRegistryKeyPath = @"SOFTWARE\WOW6432Node\Brimerel Scientific";
    public static string UDARegistryKeyPath = @"Installed Version Info\UDAIdentityServer";
  }
}
