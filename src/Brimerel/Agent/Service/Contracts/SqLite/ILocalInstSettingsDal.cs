/*
 * Declares load, get, save and default of the instrument settings; AgentSettingsManager calls
 * DefaultInstSettings and then Save to reset them.
 */
using Brimerel.Agent.Service.Model.Util;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalInstSettingsDal.</summary>
    public interface ILocalInstSettingsDal
    {
        ICAgentInstSettings Load();
        ICAgentInstSettings Get();
        int Save(ICAgentInstSettings instSettings);
        ICAgentInstSettings DefaultInstSettings();
    }
}
