/*
 * Declares the stored instrument registration: encrypt and insert it, read it or the legacy icon
 * registration, rename the instrument, and the two deletes.
 */
using Brimerel.Agent.Service.Model.SqliteModel;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalInstrumentRegistrationDal.</summary>
    public interface ILocalInstrumentRegistrationDal
    {
        int EncryptAndInsert(LocalInstrumentRegistration reg);
        LocalInstrumentRegistration Get();
        LocalInstrumentRegistration GetIconInstrumentRegistration();
        int UpdateInstrumentName(string instrumentName);
        int Delete();
        int DeleteInstrumentRegistration2();
    }
}
