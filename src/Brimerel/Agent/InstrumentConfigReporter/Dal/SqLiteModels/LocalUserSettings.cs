namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLiteModels
{
    /// <summary>One user's settings as JSON, a row of UserSettings.</summary>
    public class LocalUserSettings
    {
        public string UserName { get; set; }
        public int SchemaVersion { get; set; }
        public string Settings { get; set; }
    }
}
