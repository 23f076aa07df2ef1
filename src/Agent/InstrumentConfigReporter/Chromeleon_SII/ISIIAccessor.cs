namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    public interface ISIIAccessor
    {
        /// <summary>
        /// Refreshes the IsSiiConfigured property.
        /// </summary>
        void RefreshSiiConfigured();

        string ReadConfiguredInstrument();

        bool IsSiiConfigured { get; }

    }
}
