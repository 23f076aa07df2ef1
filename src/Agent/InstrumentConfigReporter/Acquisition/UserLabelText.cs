/*
 * Pairs a matched user label's index with the sample's text there.
 */
using System;

namespace Agent.InstrumentConfigReporter.Acquisition
{
    public class UserLabelText
    {
        public int? Index { get; set; }

        public string UserText { get; set; }
    }
}
