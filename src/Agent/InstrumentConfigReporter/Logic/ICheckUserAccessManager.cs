/*
 * Declares one parameterless check of user access validity that returns nothing.
 */
namespace Agent.InstrumentConfigReporter.Logic
{
    public interface ICheckUserAccessManager
    {
        void CheckUserAccessValidity();
    }
}
