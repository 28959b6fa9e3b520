using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Defines the ISystemExplorerType for a G Plugin.
    /// </summary>
    [ExportDocumentType(typeof(Strings), GPluginDefinition.ElementName, GPluginNamespaceSchema.ParsableNamespaceName,
        "pack://application:,,,/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/resources/images/lvdll_16x16.png",
        "pack://application:,,,/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/resources/images/lvdll_16x16.png")]
    public class GPluginDocumentType : IDocumentType
    {
        /// <summary>
        /// Selects an alternate envoy to create via the <see cref="CreateDocument"/> function
        /// </summary>
        /// <param name="envoy">The envoy requested for document creation</param>
        /// <returns><see cref="Envoy"/> to use in place of requested envoy</returns>
        public Envoy? SelectAlternateEnvoyForDocument(Envoy envoy)
        {
            // No substitution is made; the requested envoy is always used as is.
            return envoy;
        }

        /// <summary>
        /// Creates a non-web <see cref="Document"/> for the envoy
        /// </summary>
        /// <param name="envoy"><see cref="Envoy"/> to create document for</param>
        /// <returns>Document associated with envoy</returns>
        public Shell.Document CreateDocument(Envoy envoy)
        {
            // The document takes only the host; the definition comes from the envoy when the
            // framework attaches it.
            return new GPluginDocument(envoy.Host);
        }
    }
}
