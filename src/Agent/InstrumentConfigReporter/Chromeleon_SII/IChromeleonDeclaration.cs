/*
 * Declares ReadFile for a named file and a Modules list of DeclarationComponentItem entries.
 */
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    public interface IChromeleonDeclaration
    {
        void ReadFile(string filename);
        List<DeclarationComponentItem> Modules { get; }
    }
}
