namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    public interface ISIIAccessor
    {
        /// <summary>
        /// Refreshes the isSiiConfigured property and returns nothing.
        /// </summary>
        void IsSiiConfigured();

        string ReadConfiguredInstrument();

        bool isSiiConfigured { get; }

    }
}
