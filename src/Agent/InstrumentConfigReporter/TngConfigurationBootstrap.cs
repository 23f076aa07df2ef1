/*
 * Finds which TNG device software is installed by reading each device's Version value from HKLM,
 * then records the result in ICAgentSettingsInstance and picks the device communication type from
 * that version. CheckInstrumentVersionInRegistry tests one device against a minimum version,
 * CheckIsTngInstalled combines the three devices by priority, and LoadTngDeviceInfo applies the
 * outcome and returns the text it logs.
 */
using System;
using Microsoft.Win32;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter {
  public class TngConfigurationBootstrap : ITngConfigurationBootstrap {
    private const string EventSource = "TngConfigurationBootstrap";
    private readonly IProgressNotifier _progressNotifier;

    public TngConfigurationBootstrap(IProgressNotifier progressNotifier) {
      _progressNotifier = progressNotifier;
    }

    public string LoadTngDeviceInfo() {
      var (isTngInstalled, tngVersion) = CheckIsTngInstalled();

      ICAgentSettingsInstance.IsTngInstalled = isTngInstalled;
      // When no TNG device passes its check, the version is null, so this throws after
      // IsTngInstalled has already been set to false.
      if (string.IsNullOrWhiteSpace(tngVersion)) {
        throw new Exception("Version key not found on DI key initialization");
      }

      DeviceCommunicationType.DeviceType = new Version(tngVersion).CompareTo(new Version("3.4.0")) > 0
        ? DeviceDiType.Http
        : DeviceDiType.NetTcp;
      _progressNotifier.RaiseNotifyLogOnly(EventSource, "Version Detected:" + tngVersion + ", " +
                                                        DeviceCommunicationType.DeviceType.ToString());

      return "Version Detected:" + tngVersion + ", " + DeviceCommunicationType.DeviceType.ToString();
    }

    public (bool isConfigured, string version) CheckIsTngInstalled() {
      try {
        var (isTngCalcium, versionTngCalcium) = CheckInstrumentVersionInRegistry(InstConfigConstants.TNGCalcium, "3.1.0");
        var (isTngHyperion, versionTngHyperion) =
          CheckInstrumentVersionInRegistry(InstConfigConstants.TNGHyperion, "3.1.0");

        var (isTngMerkur, versionTngMerkur) =
          CheckInstrumentVersionInRegistry(InstConfigConstants.TNGMerkur, "1.0.0");

        // Priority is Calcium, then Hyperion, then Merkur; for example, Calcium absent and
        // Hyperion at 3.2.0 yields (true, "3.2.0") whatever Merkur holds.
        var (isConfigured, version) = (isTngCalcium, isTngHyperion, isTngMerkur) switch {
          _ when !isTngCalcium && !isTngHyperion && !isTngMerkur => (false, (string)null),
          _ when !isTngCalcium && !isTngHyperion && isTngMerkur => (true, versionTngMerkur),
          _ when !isTngCalcium && isTngHyperion => (true, versionTngHyperion),
          _ => (true, versionTngCalcium)
        };

        return (isConfigured, version);
      } catch (Exception ex) {
        throw new Exception("Tng Version key not found on DI key initialization, Exception " + ex.Message);
      }
    }

    public (bool isConfigured, string version) CheckInstrumentVersionInRegistry(string InstrumentName,
      string VersionCompare) {
      using RegistryKey instrumentRegKey = Registry.LocalMachine.OpenSubKey(InstConfigConstants.BrimerelRegistryKeyPath + InstrumentName);
      var versionDetected = instrumentRegKey?.GetValue("Version")?.ToString();
      if (versionDetected == null) {
        return (false, null);
      }

      // A malformed registry string makes Version throw. Example: Calcium 3.0.9 against 3.1.0
      // fails, but its version is still returned.
      int compareVersionsDetected = new Version(versionDetected).CompareTo(new Version(VersionCompare));
      //Brimerel Exactive support till 4.x version, hence compare is important
      if (InstrumentName == InstConfigConstants.BrimerelExactive) {
        return (compareVersionsDetected <= 0, versionDetected);
      }
      else {
        return (compareVersionsDetected >= 0, versionDetected);
      }
    }
  }
}
