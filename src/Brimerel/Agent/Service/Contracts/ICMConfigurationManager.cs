namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>Detection of the installed instrument control systems (Chromeleon, Foundation).</summary>
    public interface ICMConfigurationManager
    {
        bool IsCmSystemDetected { get; }

        void DetectInstalledSystems();
    }
}
