using Brimerel.ICSCommon.Model.Security;

namespace Brimerel.Agent.Service.Contracts.Logic
{
    /// <summary>Access to the instrument's registration token.</summary>
    public interface ITokenUtilityWrapper
    {
        /// <summary>The registration as a user name/instrument token, or null when not registered.</summary>
        AdaptUserNameInstrumentToken InstrumentTokenToUnt();
    }
}
