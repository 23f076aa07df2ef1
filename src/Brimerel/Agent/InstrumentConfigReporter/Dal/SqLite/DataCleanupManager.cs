/*
 * Holds static cleanup entry points; CleanupOldSignatureRecords resolves the signature database
 * from the module's Autofac container and calls DeleteOldSigData on its data manager with -60.
 */
using Agent.InstrumentConfigReporter;
using Autofac;
using Brimerel.Agent.Service.Contracts.SqLite;

namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public class DataCleanupManager
    {
        private static ISignatureDb _signatureDb;

        public static void CleanupOldSqliteRecords()
        {
        }

        public static void CleanupOldSignatureRecords()
        {
            // Resolved again on every call, replacing the previously stored instance.
            _signatureDb = global::Agent.InstrumentConfigReporter.InstrumentConfigurationModule.DIContainer.Resolve<ISignatureDb>();
            _signatureDb.SignatureDataManager.DeleteOldSigData(-60);
        }
    }
}
