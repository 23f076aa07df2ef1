/*
 * Reads a JSON signature declaration file and keeps, in Modules, the declared items that no other
 * item lists as one of its components. ReadFile builds a map from each declaring id to a flag,
 * then looks up the full entry for each unflagged id.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using Brimerel.Adapt.Signature.Contracts.SerializationHelper;
using Brimerel.Adapt.Signature.Contracts.Signature;

namespace Agent.InstrumentConfigReporter.Chromeleon_SII
{
    [ExcludeFromCodeCoverage]
    public class ChromeleonDeclaration : IChromeleonDeclaration
    {


        private const string DefaultDeclarationFilename = "declaration.json";
        private SignaturePacket Packet { get; set; }
        public List<DeclarationComponentItem> Modules { get; private set; }

        public ChromeleonDeclaration()
        {
            Modules = new List<DeclarationComponentItem>();
        }

        public void ReadFile(string filename)
        {
            var cleanedItems = new List<DeclarationComponentItem>();
            var isComponentById = new Dictionary<string, bool>();
            var helper = new JsonHelper();
            Packet = helper.Deserialize<SignaturePacket>(File.ReadAllText(filename));
            foreach (var item in Packet.Facet)
            {
                var baseItem = item as DeclarationSignatureItem;
                if (baseItem != null)
                {
                    foreach (var declaring in baseItem.Declaring)
                    {
                        // Example: A declares components [B] and B declares none; the map ends
                        // A=false, B=true, so Modules holds only A. The order of entries does not
                        // matter, because a flag once true is never reset.
                        AddComponent(isComponentById, declaring.Id, false);
                        foreach (var component in declaring.Components)
                        {
                            AddComponent(isComponentById, component, true);
                        }
                    }
                }
            }
            var filteredList = isComponentById.Where(x => x.Value == false);
            foreach (var modListItem in filteredList)
            {
                var declarationComponent = FindDeclarationComponent(Packet.Facet.OfType<DeclarationSignatureItem>(), modListItem.Key);
                if (declarationComponent != null)
                {
                    cleanedItems.Add(declarationComponent);
                }
            }
            // Modules is replaced only after a full parse; if reading or deserializing throws, the
            // previous list stays.
            Modules = cleanedItems;
        }

        /// <summary>
        /// Adds an unseen id with its flag; for a known id it can only change false to true.
        /// </summary>
        private void AddComponent(Dictionary<string, bool>  dict, string id, bool isComponent)
        {
            if (dict.ContainsKey(id))
            {
                if (isComponent)
                {
                    dict[id] = true;
                }
            }
            else
            {
                dict.Add(id, isComponent);
            }
        }

        private DeclarationComponentItem FindDeclarationComponent(IEnumerable<DeclarationSignatureItem> baseItems, string searchForId)
        {
            // Returns the first declaring entry across all items whose id is exactly equal,
            // case-sensitive, or null.
            return baseItems.SelectMany(x => x.Declaring).FirstOrDefault(x => x.Id.Equals(searchForId));
        }
    }
}
