namespace Agent.InstrumentConfigReporter {
  /// <summary>
  /// The acquisition platforms a reporter is registered for.
  /// </summary>
  public enum InstrumentSystemDiType {
    Foundation,
    Chromeleon
  }

  /// <summary>
  /// The platform detected on this computer; null until detection finds one.
  /// </summary>
  public static class InstrumentConfigSystem {
    public static InstrumentSystemDiType? InstrumentSystemType { get; set; }
  }
}
