/*
 * Declares reading and updating the stored last received command.
 */
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalLastReceivedCommandDal.</summary>
    public interface ILocalLastReceivedCommandDal
    {
        int Update(LastReceivedCommand command);
        LastReceivedCommand Get();
    }
}
