/*
 * Declares the agent's call to the Adapt inventory that validates the serial numbers of a batch of
 * inventory rows and returns their target responses.
 */
using System.Collections.Generic;
using Brimerel.Adapt.BaseModel;
using Brimerel.ICSCommon.Model.Inst;
using Brimerel.ICSCommon.Model.ServiceRequest;

namespace Brimerel.Agent.Service.Contracts
{
    /// <summary>The agent's client of the Adapt inventory.</summary>
    public interface IAdaptGwClient
    {
        BaseResult<List<InventoryTargetResponse>> ValidateSerialNumber(List<InventoryTableModel> inventoryTableModels);
    }
}
