// Stand-in for the Windows service manager (System.ServiceProcess), which Mono lacks: the state is read from the registry; see README.md.
namespace System.ServiceProcess
{
    /// <summary>The state of a Windows service (the numbers of the Windows API).</summary>
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }
}
