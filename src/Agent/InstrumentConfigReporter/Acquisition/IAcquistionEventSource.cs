using System;
using BrimerelFisher.Foundation.Acquisition;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    /// <summary>
    /// Interface for attaching different events raised to w/e may be interested.
    /// Used primarily when asking Acquisition about what's going on.  This interface
    /// needs to be supported by "listeners" that attach to this object.
    /// </summary>
    public interface IAcquistionEventSource
    {
        /// <summary>
        /// Raised with the sample when acquisition of it begins, paired with SampleComplete.
        /// </summary>
        event EventHandler<AcquisitionSample> SampleStart;
        event EventHandler SampleComplete;
    }
}
