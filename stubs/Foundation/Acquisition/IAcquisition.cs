// Stand-in for the Foundation acquisition service client library (outside this program); see README.md.
using System;

namespace BrimerelFisher.Foundation.Acquisition
{
    /// <summary>The acquisition service's interface for one connection.</summary>
    public interface IAcquisition
    {
        string DefaultInstrumentName { get; }
        string[] GetInstrumentNames();
        InstrumentInfo GetInstrumentInfo(string instrumentName);
        DeviceStatusInfo[] GetDeviceStatus(string instrumentName);
        RunStateInfo GetRunStateInfo(string instrumentName);
        Guid[] GetSequenceQueue(string instrumentName);
        AcquisitionSequence GetSequence(string instrumentName, Guid sequenceId);
        AcquisitionSample GetSample(string instrumentName, Guid sequenceId, Guid sampleId);
        bool IsPaused(string instrumentName);
        bool SubmitSequence(string instrumentName, AcquisitionSequence sequence, bool isHighPriority, bool enforceUser, CfrAuditData auditData);
        void Pause(string instrumentName);
        void Resume(string instrumentName);
        void StopRun(string instrumentName);
    }
}
