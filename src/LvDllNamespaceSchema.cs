/*
 * Defines the persistence schema for LvDll documents: one shared instance ties this XML namespace
 * and version to the executing assembly, so LvDllDefinition elements can be parsed.
 */
namespace NationalInstruments.InstrumentFramework.LvDllDocument
{
    [NationalInstruments.SourceModel.Persistence.ParsableNamespaceSchema("http://www.ni.com/InstrumentFramework/LvDllDocument/SourceModel/LvDllDocument", "1.0.0d0")]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.Shared)]
    public sealed class LvDllNamespaceSchema : NationalInstruments.SourceModel.Persistence.NamespaceSchema {
        public const string ParsableNamespaceName = "http://www.ni.com/InstrumentFramework/LvDllDocument/SourceModel/LvDllDocument";
        public const string CurrentVersionAsString = "1.0.0d0";

        public LvDllNamespaceSchema() : base(System.Reflection.Assembly.GetExecutingAssembly()) {
            // The attribute repeats the namespace and version as literals, so they must stay equal
            // to these constants; the version is parsed once when the instance is constructed.
            base.Version = NationalInstruments.DynamicProperties.VersionExtensions.Parse(CurrentVersionAsString);
        }

        public override string FeatureSetName {
            get {
                return NationalInstruments.InstrumentFramework.LvDllDocument.Resources.Strings.FeatureSetName;
            }
        }

        public override string NamespaceName {
            get {
                return ParsableNamespaceName;
            }
        }

    }
}
