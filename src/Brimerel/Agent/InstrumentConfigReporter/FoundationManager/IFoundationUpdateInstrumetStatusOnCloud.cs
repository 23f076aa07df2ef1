/*
 * Declares a status update call and a run manager status query that also returns a run state and a
 * sample through out parameters.
 */
using BrimerelFisher.Foundation.Acquisition;
using Brimerel.ICSCommon.Model.Inst;

namespace Brimerel.Agent.InstrumentConfigReporter.FoundationManager
{
    public interface IFoundationUpdateInstrumetStatusOnCloud
    {
        void UpdateDeviceStatusAndAcqDetail();
        RunManagerStatus GetRunManagerStatus(out RunState runState, out AcquisitionSample sampleOut);
    }
}
