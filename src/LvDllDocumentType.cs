/*
 * Registers the LvDll document type with the shell, marked never user-addable, and answers
 * hosted-content discovery. It reports the plugins found by LvPluginDiscovery, names the model and
 * definition types the host should use, and creates a new LvDllDocument that shares the imported
 * composition host.
 */
namespace NationalInstruments.InstrumentFramework.LvDllDocument
{
    [NationalInstruments.Shell.ExportDocumentType(typeof(NationalInstruments.InstrumentFramework.LvDllDocument.Resources.Strings), "NationalInstruments.InstrumentFramework.LvDllDocument", null, "pack://application:,,,/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/resources/images/lvdll_16x16.png", "pack://application:,,,/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/resources/images/lvdll_16x16.png", "", false, NationalInstruments.Shell.UserAddableState.NeverUserAddable, true, 0.5, true, "pack://application:,,,/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/resources/images/lvdll_16x16.png", "pack://application:,,,/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/resources/images/lvdll_16x16.png", true, NationalInstruments.Core.CodeReadiness.Released, null, false, NationalInstruments.Core.CodeReadiness.Released)]
    [System.ComponentModel.Composition.Export(typeof(NationalInstruments.InstrumentFramework.HostedContent.IDiscoverHostedContent))]
    public class LvDllDocumentType : NationalInstruments.Shell.IDocumentType, NationalInstruments.InstrumentFramework.HostedContent.IDiscoverHostedContent {
        /// <summary>
        /// Also the BindsToModelDefinitionType of LvDllInitializeEnvoyFactory, so the envoy
        /// services bind to this document type.
        /// </summary>
        public const string ModelDefinitionType = "NationalInstruments.InstrumentFramework.LvDllDocument";

        /// <summary>
        /// No setter or initializer, so this stays null. The explicit interface properties below
        /// hand the host this document type's model type and the definition type to create.
        /// </summary>
        public string PluginType { get; }

        /// <summary>
        /// Explicit implementations keep these two members off the class's public surface, so
        /// callers reach them only through IDiscoverHostedContent.
        /// </summary>
        string NationalInstruments.InstrumentFramework.HostedContent.IDiscoverHostedContent.ModelDefinitionType => ModelDefinitionType;

        /// <summary>
        /// This is the same key under which LvDllDefinition.Create is exported as a definition
        /// factory, so the host's definition resolves to that factory.
        /// </summary>
        string NationalInstruments.InstrumentFramework.HostedContent.IDiscoverHostedContent.DefinitionType => SourceModel.LvDllDefinition.DefinitionType;

        /// <summary>
        /// Composition sets Host after construction, and CreateDocument copies it into each
        /// document, so the import must be satisfied before any document is created.
        /// </summary>
        [System.ComponentModel.Composition.Import]
        public NationalInstruments.Composition.ICompositionHost Host { get; set; }

        public NationalInstruments.SourceModel.Envoys.Envoy SelectAlternateEnvoyForDocument(NationalInstruments.SourceModel.Envoys.Envoy envoy) {
            // Returns the given envoy unchanged, so no alternate envoy is ever chosen.
            return envoy;
        }

        public NationalInstruments.Shell.Document CreateDocument(NationalInstruments.SourceModel.Envoys.Envoy envoy) {
            // The envoy argument is not read; each call builds a separate document and sets only
            // Host on it.
            return new LvDllDocument {
                Host = this.Host
            };
        }

        public System.Collections.Generic.IEnumerable<NationalInstruments.InstrumentFramework.HostedContent.IHostedPluginInformation> QueryPluginInformation() {
            // Discovery goes through the LvPluginDiscovery singleton, the same instance that
            // LvDllDefinition.StartupContent queries to map a display name to a DLL path and VI
            // name.
            return SourceModel.LvPluginDiscovery.Instance.GetLabviewPlugins();
        }

    }
}
