/*
 * Declares the cached symptom codes: look one up by material id, insert one or many, or delete
 * them all.
 */
using System.Collections.Generic;
using Brimerel.ICSCommon.Model.SymptomCode;

namespace Brimerel.Agent.Service.Contracts.SqLite
{
    /// <summary>Persistence of LocalSymptomCodeDal.</summary>
    public interface ILocalSymptomCodeDal
    {
        SymptomCode GetSymptomCodesByMaterialId(string materialId);
        int InsertSymptomCode(SymptomCode symptomCode);
        int InsertSymptomCodes(List<SymptomCode> symptomCodes);
        int DeleteAllSymptomCodes();
    }
}
