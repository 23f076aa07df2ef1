namespace Brimerel.Agent.Service.Model.SqliteModel
{
    /// <summary>A key and value of the agent's state, a row of AppState2.</summary>
    public class AppStateItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }
}
