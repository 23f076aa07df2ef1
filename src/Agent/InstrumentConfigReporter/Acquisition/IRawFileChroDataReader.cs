namespace Agent.InstrumentConfigReporter.Acquisition
{
    public interface IRawfileChroDataReader
    {
        /// <summary>
        /// lastReadScan is nullable, which allows a read with no earlier scan.
        /// </summary>
        RawFileChroDataReadResult ReadChroDataFromRawFile(int? lastReadScan, string acqSampleId);
    }
}
