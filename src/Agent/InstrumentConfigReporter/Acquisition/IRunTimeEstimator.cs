/*
 * Declares producing an UpdateRuntimeEstimate from an AcqQueue, and recording sample runtimes from
 * run events at sample start and at completion; completion also receives the acquisition client.
 */
using BrimerelFisher.Foundation.Acquisition;
using Brimerel.ICSCommon.Model.Inst;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public interface IRunTimeEstimator
    {
        UpdateRuntimeEstimate Estimate(AcqQueue acqQueue);

        void RecordSampleRuntimeOnSampleComplete(RunEventEventArgs runEventArgs, AcquisitionServiceClient acquisitionClient);
        void RecordSampleRuntimeOnSampleStart(RunEventEventArgs runEventArgs);
    }
}
