namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLiteModels
{
    /// <summary>The instrument settings of one category as JSON, a row of InstSettings.</summary>
    public class LocalInstSettings
    {
        public int SchemaVersion { get; set; }
        public string Category { get; set; }
        public string Settings { get; set; }
    }
}
