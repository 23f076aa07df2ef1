// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>
    /// State of the run manager. The agent relies on the order: values up to 6 are idle or
    /// preparing, values above 6 are a run in progress. WaitToStart (0) is the idle state.
    /// </summary>
    public enum RunState
    {
        WaitToStart = 0,
        FilledReadyToDownload = 1,
        GettingReady = 2,
        DevicesWaitingToStart = 3,
        AcqCtrlDeviceStartedWaitMethodReady = 4,
        AcqCtrlDeviceStartedWaitStartMaster = 5,
        AcqCtrlDeviceStartedWaitContactClosure = 6,
        PreparingToAcquire = 7,
        Equilibrating = 8,
        EquilibrationComplete = 9,
        EquilibrationUnsuccessful = 10,
        WaitingForContactClosure = 11,
        ContactClosure = 12,
        Injecting = 13,
        InjectionComplete = 14,
        InjectUnsuccessful = 15,
        Acquiring = 16,
        PostProcessing = 17,
        AcqDevicesWaitingPostRun = 18,
        AcqDevicesWaitingAbort = 19,
        DetectorSafetyStopping = 20,
        ErrorPaused = 21,
        ErrorResumed = 22
    }

    /// <summary>
    /// Run event codes, 0 to 0x0B as listed in the agent's AcquisitionListener.
    /// </summary>
    public enum RunEvent
    {
        SequenceStart = 0,
        SequenceComplete = 1,
        SequencePaused = 2,
        DataStart = 3,
        DataComplete = 4,
        BarcodeScanned = 5,
        SequenceResumed = 6,
        SubsequenceCompleted = 7,
        SampleQueued = 8,
        SampleUnqueued = 9,
        SamplePositionAdded = 10,
        SamplePositionRemoved = 11
    }

    /// <summary>Status of a sample of a sequence; 0 (no name) is a sample not started yet.</summary>
    public enum SampleStatus
    {
        Acquiring = 1,
        Convoluting = 2,
        Completed = 3
    }

    /// <summary>Status of one device of the instrument.</summary>
    public enum DeviceStatus
    {
        NotConnected = 0,
        DirectControl = 1,
        FilledReadyToDownload = 2,
        GettingReady = 3,
        Ready = 4,
        AcqCtrlDeviceStartedWaitContactClosure = 5
    }
}
