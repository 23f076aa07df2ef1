/*
 * Decides which acquisition platform is present, Chromeleon or Foundation, by reading HKLM
 * registry keys and the file version of the Foundation acquisition service executable. Each public
 * check calls a private detector that returns an InstalledSystemDetails, and a system counts as
 * present only when it is marked installed and carries no error text. DetectInstalledSystems
 * copies the results into ICAgentSettingsInstance, and LoadInstrumentSystemType writes one
 * platform into InstrumentConfigSystem. Every call re-reads the registry and file system.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;
using Brimerel.Agent.Service.Contracts;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter {
  public class InstrumentConfigurationBootstrap:IInstrumentConfigurationBootstrap, ICMConfigurationManager {
    private const string EventSource = "InstrumentConfigurationBootstrap";
    private readonly IFileManager _fileManager;
    private readonly IPathManager _pathManager;
    private readonly IProgressNotifier _progressNotifier;

    /// <summary>
    /// Written here only by DetectInstalledSystems, as a snapshot of IsChromeleonConfigured at that
    /// call.
    /// </summary>
    public bool IsCmSystemDetected { get; set; }
    public bool IsXcaliburSystemDetected { get; set; }

    public InstrumentConfigurationBootstrap(IFileManager fileManager, IPathManager pathManager, IProgressNotifier progressNotifier) {
      _fileManager = fileManager;
      _pathManager = pathManager;
      _progressNotifier = progressNotifier;
    }

    /// <summary>
    /// Records which acquisition software is installed in the agent settings.
    /// </summary>
    public void DetectInstalledSystems() {
      // The two checks run independently, so both settings flags can be true at once; only
      // LoadInstrumentSystemType chooses between them.
      IsCmSystemDetected = IsChromeleonConfigured();
      ICAgentSettingsInstance.IsChromeleonInstalled = IsCmSystemDetected;
      ICAgentSettingsInstance.IsFoundationInstalled = IsFoundationInstalled();
    }

    /// <summary>
    /// If neither check passes, InstrumentSystemType keeps whatever value it already had, since no
    /// branch assigns a default.
    /// </summary>
    public void LoadInstrumentSystemType() {
      //Chromeleon doesn't update Installedversioninfo, hence it's first in order
      if (IsChromeleonConfigured()) {
        InstrumentConfigSystem.InstrumentSystemType = InstrumentSystemDiType.Chromeleon;
        return;
      }

      if (IsFoundationInstalled()) {
        InstrumentConfigSystem.InstrumentSystemType = InstrumentSystemDiType.Foundation;
        return;
      }
    }
    
    /// <summary>
    /// A Foundation install below the minimum version gives false here even though it was found,
    /// because the detector marks it installed but sets ErrorDetectingSystem.
    /// </summary>
    public bool IsFoundationInstalled() {
      var installedSystem = GetIsFoundationInstalled();
      if (installedSystem.IsSystemInstalled) {
        if (string.IsNullOrWhiteSpace(installedSystem?.ErrorDetectingSystem)) {
          return true;
        }
      }

      return false;
    }

    public bool IsChromeleonConfigured() {
      InstalledSystemDetails installedSystem = GetIsChromeleonConfigured();
      if (installedSystem.IsSystemInstalled) {
        if (string.IsNullOrWhiteSpace(installedSystem?.ErrorDetectingSystem)) {
          return true;
        }
      }
      return false;
    }

    private InstalledSystemDetails GetIsFoundationInstalled() {
      InstalledSystemDetails installedSystemDetails = new InstalledSystemDetails();

      try {
        #region Foundation System detection
        // A missing executable under the 32-bit Program Files folder means not installed, returned
        // with no error text so it is not treated as a detection failure.
        FileInfo foundationFileInfo = _fileManager.GetFileInfo(_pathManager.Combine(
          Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
          @"Brimerel\Foundation\BrimerelFisher.Foundation.AcquisitionService.exe"));

        if (!foundationFileInfo.Exists) {
          installedSystemDetails.IsSystemInstalled = false;
          installedSystemDetails.Version = null;
          _progressNotifier.RaiseNotifyLogOnly(EventSource,
            "Detected Foundation not installed on startup");
          return installedSystemDetails;
        }

        // A null or non-numeric FileVersion makes the Version constructor throw, and the catch
        // below turns that into an error result with IsSystemInstalled false.
        Version foundationVersion = new Version(_fileManager.GetVersionInfo(foundationFileInfo.FullName).FileVersion);
        //if foundation version is lower than 3.1.63.0 it is lower version 
        Version foundationLowerVersion = new Version("3.1.63.0"); 
        if (foundationVersion < foundationLowerVersion) {
          _progressNotifier.RaiseNotifyLogOnly(EventSource,
            $"Incorrect Foundation version found. Version installed:{foundationVersion}, Version required: 3.1.64.11 (3.1 no SP) or above.");
          installedSystemDetails.IsSystemInstalled = true;
          installedSystemDetails.Version = foundationVersion; //version detected important to check for edge case such as very low version 
          installedSystemDetails.ErrorDetectingSystem = $"Lower Foundation Version Found:{foundationVersion}, Required version: 3.1.64.11 (3.1 no SP) or above.";
          return installedSystemDetails;
        }
        else
        {
          installedSystemDetails.IsSystemInstalled = true;
          installedSystemDetails.Version = foundationVersion;
          return installedSystemDetails;
        }
        #endregion
      } catch (Exception ex) {
        // IsSystemInstalled keeps its default false, so any exception reads as not installed.
        installedSystemDetails.ErrorDetectingSystem = "Error Detecting Foundation System";
        _progressNotifier.RaiseNotifyLogOnly(EventSource,
          "Exception detecting Foundation Installation : " + ex.Message);
        return installedSystemDetails;
      }
    }

    /// <summary>
    /// The checks run in a fixed order and the first match decides: device subkeys under
    /// CurrentConfig mean Xcalibur is in use, an SiiXcalibur key means Xcalibur without devices,
    /// and only when neither applies does the Chromeleon 7 client key count as installed.
    /// </summary>
    private InstalledSystemDetails GetIsChromeleonConfigured() {
      var installedSystemDetails = new InstalledSystemDetails();
      try {
        var CM_CurrentConfig = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\CurrentConfig";
        var CM_SIIXcaliburPath = @"SOFTWARE\Wow6432Node\Finnigan\XCalibur\Devices\SiiXcalibur";
        var CM_ClientKeyPath = @"SOFTWARE\Wow6432Node\Dionex\Chromeleon\7";

        var regKeyList = new List<string> {
          CM_CurrentConfig,
          CM_SIIXcaliburPath,
          CM_ClientKeyPath,
        };

        #region xcalibur system detection

        using RegistryKey currentConfiguredInstruments = Registry.LocalMachine.OpenSubKey(CM_CurrentConfig);
        // A missing CurrentConfig key, or one with zero subkeys, falls through to the SII check;
        // only one or more subkeys stops here.
        if (currentConfiguredInstruments != null && currentConfiguredInstruments?.SubKeyCount > 0) {
          installedSystemDetails.IsSystemInstalled = false;
          installedSystemDetails.ErrorDetectingSystem = "Xcalibur System Detected with devices configured, CM not configured";
          _progressNotifier.RaiseNotifyLogOnly(EventSource,
            "Xcalibur System Detected with devices configured, CM not configured");
          return installedSystemDetails;
        }
        #endregion
        
        #region CM system detection
        _progressNotifier.RaiseNotifyLogOnly(EventSource,
          $"No Devices found in CurrentConfig registryKey, Checking /XCalibur/Devices/SIIXcalibur RegistryKey");
        using RegistryKey siiXcaliburRegKey = Registry.LocalMachine.OpenSubKey(CM_SIIXcaliburPath);

        if(siiXcaliburRegKey != null) {
          installedSystemDetails.IsSystemInstalled = false;
          installedSystemDetails.ErrorDetectingSystem = "Xcalibur System Detected but no device configured, CM system not found";
          _progressNotifier.RaiseNotifyLogOnly(EventSource,
            "Xcalibur System Detected but no device configured, CM system not found");

          return installedSystemDetails;
        }
        else {
          using RegistryKey chromeleonRegKey = Registry.LocalMachine.OpenSubKey(CM_ClientKeyPath);
          // Only the presence of this key sets IsSystemInstalled true; none of its values are
          // read.
          if (chromeleonRegKey != null) {
            installedSystemDetails.IsSystemInstalled = true;
            _progressNotifier.RaiseNotifyLogOnly(EventSource,
              $"CM System Detected");
            return installedSystemDetails;
          }
        }
        #endregion
        // No Chromeleon or Xcalibur keys were found, so the result is not installed with no error
        // text.
        return installedSystemDetails;
      } catch (Exception ex) {
        installedSystemDetails.ErrorDetectingSystem = "Error Detecting Chromeleon System";
        _progressNotifier.RaiseNotifyLogOnly(EventSource,
          "Exception detecting Chromeleon Installation : " + ex.Message);
        return installedSystemDetails;
      }
    }
  }

  /// <summary>
  /// Result of one detection pass. Installed with empty error text means usable, installed with
  /// error text means found but rejected, and not installed with error text means detection failed
  /// or an Xcalibur setup was found instead.
  /// </summary>
  public class InstalledSystemDetails {
    public bool IsSystemInstalled { get; set; }
    public Version Version { get; set; }
    public string ErrorDetectingSystem { get; set; }
  }
}
