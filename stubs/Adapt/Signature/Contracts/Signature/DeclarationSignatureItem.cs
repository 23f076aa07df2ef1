// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
using System.Collections.Generic;
using Brimerel.Adapt.Signature.Contracts.Keys;
using Brimerel.Adapt.Signature.Contracts.Model;

namespace Brimerel.Adapt.Signature.Contracts.Signature
{
    /// <summary>
    /// The declaration facet ("@type" adapt:DeclarationSignatureItem): the items an instrument
    /// declares, each listing the ids of the items it is made of.
    /// </summary>
    public class DeclarationSignatureItem : Facet
    {
        public DeclarationSignatureItem()
        {
            Type = SignatureTypes.DeclarationSignatureItem;
        }

        public List<DeclarationComponentItem> Declaring { get; set; } = new List<DeclarationComponentItem>();
    }
}
