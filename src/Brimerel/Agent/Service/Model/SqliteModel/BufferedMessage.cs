namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A message kept locally until it reaches the cloud, a row of BufferedMessage2.</summary>
    public class BufferedMessage
    {
        public string LocalId { get; set; }
        public BufferedMessageType MessageType { get; set; }
        public string SerializedObj { get; set; }
        public int ObjSchemaVersion { get; set; }
        public bool IsSynchronizedToCloud { get; set; }
        public string SyncError { get; set; }
    }

    public enum BufferedMessageType
    {
        InstrumentRegistrationMsg
    }
}
