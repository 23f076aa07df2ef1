// Stand-in for the Adapt platform's shared model library (Brimerel.Adapt); see README.md.
namespace Brimerel.Adapt.Signature.Contracts.Keys
{
    /// <summary>The "@type" values of signature packet nodes: "adapt:" and the class name.</summary>
    internal static class SignatureTypes
    {
        public const string TypeProperty = "@type";
        public const string Signature = "adapt:Signature";
        public const string Facet = "adapt:Facet";
        public const string DeclarationSignatureItem = "adapt:DeclarationSignatureItem";
    }
}
