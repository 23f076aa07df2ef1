namespace Brimerel.Agent.Service.Model.Util
{
    /// <summary>How a progress message is shown; default(ProgressNotifyColor) is Normal.</summary>
    public enum ProgressNotifyColor
    {
        Normal,
        Info,
        InfoLevelTwo,
        Success,
        Healthy,
        Warning,
        Error,
        Critical,
        Black,
        Silver,
        Yellow,
        Orange,
        Red,
        Magenta
    }
}
