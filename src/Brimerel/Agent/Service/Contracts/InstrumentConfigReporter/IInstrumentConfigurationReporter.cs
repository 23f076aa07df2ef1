namespace Brimerel.Agent.Service.Contracts.InstrumentConfigReporter
{
    /// <summary>Reports the configured instruments to the cloud.</summary>
    public interface IInstrumentConfigurationReporter
    {
        /// <summary>Reports now when the acquisition service is connected and again on each connection.</summary>
        void InitializeHandlerForAcqServerConnection();

        void ReportConfiguredFromStartup();
    }
}
