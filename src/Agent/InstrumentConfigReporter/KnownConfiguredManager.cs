using System.Linq;
using Brimerel.Agent.Service.Contracts.ConfiguredInstruments;
using Brimerel.Agent.Service.Contracts.SqLite;
using Brimerel.Agent.Service.Model.General;
using Brimerel.Agent.Service.Model.Util;

namespace Agent.InstrumentConfigReporter {
  /// <summary>
  /// Builds the mass spec summary shown to the user. It reads the local database directly on each
  /// call, so what it reports reflects the stored rows at that moment.
  /// </summary>
  public class
    KnownConfiguredManager : IKnownConfiguredManager {
    private readonly ILocalAgentDb
      _localAgentDb; //yes, this manager get db object directly since these information is dispalyed in GUI, so data can be different from DI

    public KnownConfiguredManager(ILocalAgentDb localAgentDb) {
      _localAgentDb = localAgentDb;
    }

    /// <summary>
    /// The identity fields come from the first match in this order: mass spec, autopopulated LC
    /// pump, GC module, then any configured instrument. Only the mass spec branch sets the TNG or
    /// Exactive flags.
    /// </summary>
    public KnownConfiguredInstruments GetWellKnownConfiguredMassSpec() {
      KnownConfiguredInstruments wellKnownManualInstruments = new KnownConfiguredInstruments();
      wellKnownManualInstruments.IsFoundationInstalled = ICAgentSettingsInstance.IsFoundationInstalled;

      var allConfiguredInstruments = _localAgentDb.LocalInstrumentConfigurationDal.Get();

      //  SiiXcalibur anything that's configured as a device. This is SII. We do this first, in order to save against the situation where the user might have both SII and TNG configured.
      LocalInstrumentConfiguration massSpec =
        _localAgentDb.LocalInstrumentConfigurationDal?.GetFirstMassSpec();

      //  Lc Pump Autopopulated in module as part of TNG
      LocalInstrumentConfiguration lcPump =
        (_localAgentDb.LocalInstrumentConfigurationDal?.GetAutopopulatedLcPump());

      LocalInstrumentConfiguration gC = (_localAgentDb.LocalInstrumentConfigurationDal?.GetGCModules());

      if (massSpec != null) {
        // We found a mass spec
        wellKnownManualInstruments.MSSerialAutoReported = massSpec?.SerialNumber;
        wellKnownManualInstruments.InstrumentNameDisplay = massSpec?.InstrumentNameDisplay;

        // A mass spec whose Id is one of the three TNG names marks TNG as configured, and the
        // Exactive check is then skipped.
        if (massSpec.Id == InstConfigConstants.TNGCalcium || massSpec.Id == InstConfigConstants.TNGHyperion ||
            massSpec.Id == InstConfigConstants.TNGMerkur) {
          wellKnownManualInstruments.IsTngConfigured = true;
        }
        else if (LocalInstrumentConfiguration.FormatKey(massSpec.InstrumentType, massSpec.Id) ==
                 LocalInstrumentConfiguration.FormatKey(InstConfigConstants.InstType_MassSpec,
                   InstConfigConstants.BrimerelExactive)) {
          wellKnownManualInstruments.IsExactiveConfigured = true;
        }
      }
      else if (lcPump !=
               null) //  Lc Pump Autopopulated in module as part of TNG - no mass spec found, but looks like TNG is present and has added a lc pump
      {
        wellKnownManualInstruments.MSSerialAutoReported = lcPump?.SerialNumber;
        wellKnownManualInstruments.InstrumentNameDisplay = lcPump?.SIIModule;
      }
      else if (gC !=
               null) //  no mass spec or lc pump found, but a GC module is configured
      {
        wellKnownManualInstruments.MSSerialAutoReported = gC?.SerialNumber;
        wellKnownManualInstruments.InstrumentNameDisplay = gC?.SIIModule;
      }
      else {
        // Fallback when nothing specific matched. If the table is empty, both fields stay null.
        var firstInstrOrDefault = _localAgentDb.LocalInstrumentConfigurationDal.Get()?.FirstOrDefault();

        //  example :  DI module installed and configured into this Cloud Agent, during device discovery, but no instruments are connected.  Not a complete configuration.
        wellKnownManualInstruments.MSSerialAutoReported = firstInstrOrDefault?.SerialNumber;
        // Prefers the module name and uses the display name only when the module name is null.
        wellKnownManualInstruments.InstrumentNameDisplay = firstInstrOrDefault?.SIIModule ??
                                                           (firstInstrOrDefault?.InstrumentNameDisplay);
      }

      var serialNumberManual = _localAgentDb.SerialNumberManualDal?.Get();
      wellKnownManualInstruments.MSSerialManual = serialNumberManual?.SerialNumber;
      // This is false when the configuration list is null. It is computed from the list read at
      // the start of the call, independently of which branch filled the identity fields.
      wellKnownManualInstruments.IsSiiConfigured =
        allConfiguredInstruments != null &&
        allConfiguredInstruments.Any(x => x.Id.Equals(InstConfigConstants.InstrumentSiiId));
      return wellKnownManualInstruments;
    }

    public System.Collections.Generic.List<Brimerel.Agent.Service.Model.General.LocalInstrumentConfiguration>
      GetConfiguredInstruments() {
      return _localAgentDb.LocalInstrumentConfigurationDal.Get();
    }
  }
}
