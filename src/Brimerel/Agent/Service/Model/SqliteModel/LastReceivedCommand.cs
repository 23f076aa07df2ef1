namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>The id of the last cloud command the agent has seen, the row of LastCommandReceived.</summary>
    public class LastReceivedCommand
    {
        public LastReceivedCommand()
        {
        }

        public LastReceivedCommand(long commandId)
        {
            CommandId = commandId;
        }

        public long CommandId { get; set; }
    }
}
