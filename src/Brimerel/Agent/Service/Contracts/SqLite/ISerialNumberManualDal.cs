/*
 * Declares the manually entered serial number record: replace, read, delete the row, or drop the
 * table.
 */
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalSerialNumberManualDal.</summary>
    public interface ISerialNumberManualDal
    {
        int Replace(SerialNumberManual serialNumber);
        SerialNumberManual Get();
        int Delete();
        int DropTable();
    }
}
