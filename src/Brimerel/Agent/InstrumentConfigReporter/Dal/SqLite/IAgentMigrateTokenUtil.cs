/*
 * Declares checking whether token migration is needed, running it, and unregistering after it
 * fails.
 */
namespace Brimerel.Agent.InstrumentConfigReporter.Dal.SqLite
{
    public interface IAgentMigrateTokenUtil
    {
        bool MigrateIconTokenToAdaptIsNeeded();

        bool MigrateIconTokenToAdapt();

        void MigrateIconTokenToAdaptFailedSoUnregister();
    }
}
