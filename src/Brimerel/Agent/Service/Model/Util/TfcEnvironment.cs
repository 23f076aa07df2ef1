namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>The cloud environment family, ordered Local &lt; Dev &lt; official &lt; BCIDev.</summary>
    public enum TfcEnvironment
    {
        Local,
        Dev,
        official,
        BCIDev
    }
}
