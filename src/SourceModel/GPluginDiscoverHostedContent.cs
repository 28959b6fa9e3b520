/*
 * Offers discovered plugins to the host as hosted content through MEF exports. When MEF has filled
 * DiscoveredGPluginData, OnImportsSatisfied reads each lazy PluginData. It skips entries without a
 * unique name and keeps only the first entry for each name, showing a message box for any later
 * duplicate. Each kept entry is indexed by name and turned into a GPluginInformation whose
 * presentations come from its supported panel sizes. File-load errors collected by
 * GPluginCompositionManager are shown afterwards. The list and the index filled here answer
 * QueryPluginInformationAsync and TryGetGPluginDataFromUniqueName.
 */
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.LvDllDocument.Internal;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.InstrumentFramework.Plugins;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading.Tasks;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Defines the list of all <see cref="IPanelPluginInformation"/>.
    /// This class lists "g.plugin" labview wrappers in a g-plugin
    /// </summary>
    [Export(typeof(IDiscoverHostedContent))]
    [Export(typeof(GPluginDiscoverHostedContent))]
    public class GPluginDiscoverHostedContent : IDiscoverHostedContent, IPartImportsSatisfiedNotification
    {
        /// <summary>
        /// Filled only in OnImportsSatisfied and in discovery order. It holds one entry per name
        /// kept in the index below.
        /// </summary>
        private readonly List<IPanelPluginInformation> _panelPlugins = new List<IPanelPluginInformation>();
        /// <summary>
        /// Uses the default ordinal, case-sensitive string comparison, so names differing only in
        /// case are kept as separate plugins.
        /// </summary>
        private readonly Dictionary<string, PluginData> _pluginDataByUniqueName = new Dictionary<string, PluginData>();

        [ImportMany]
        public IEnumerable<Lazy<PluginData>> DiscoveredGPluginData { get; set; }

        public string PluginType { get; } = "G Plugin Type";

        public string ModelDefinitionType { get; } = GPluginDefinition.ModelDefinitionTypeString;

        public string DefinitionType { get; } = "GPluginDefinition";

        public void OnImportsSatisfied()
        {
            foreach (var pluginDataLazy in DiscoveredGPluginData)
            {
                // Reading Value creates the PluginData instance at this point.
                var pluginData = pluginDataLazy.Value;

                // Entries with a null or empty unique name are neither indexed nor listed, and no
                // message is shown for them.
                if (!String.IsNullOrEmpty(pluginData.UniqueName))
                {
                    // The first plugin with a given name wins. Each later one produces one message
                    // box and is then left out.
                    if (_pluginDataByUniqueName.ContainsKey(pluginData.UniqueName))
                    {
                        NIMessageBox.Show(
                            String.Format(
                                Strings.DuplicatedPluginErrorMessage,
                                pluginData.UniqueName),
                                Strings.DuplicatedPluginErrorTitle);
                        continue;
                    }
                    else
                    {
                        _pluginDataByUniqueName.Add(pluginData.UniqueName, pluginData);

                        // Path and VI name are given as empty strings. Only the name, display and
                        // group fields and the presentations come from PluginData.
                        _panelPlugins.Add(
                            new GPluginInformation(
                                String.Empty,
                                pluginData.UniqueName,
                                pluginData.DisplayName,
                                String.Empty,
                                pluginData.GroupName,
                                pluginData.PanelType,
                                GetSupportedPresentations(pluginData)));
                    }
                }
            }

            // These messages are shown after every discovered plugin has been processed, one
            // message box per error.
            foreach (var errorMessage in GPluginCompositionManager.GetAllFileLoadErrorMessages())
            {
                NIMessageBox.Show(
                    errorMessage,
                    Strings.ErrorLoadingPluginTitle);
            }
        }

        public bool TryGetGPluginDataFromUniqueName(string uniqueName, out PluginData pluginData)
        {
            // Returns false and a null pluginData for a name that was skipped or never discovered.
            return _pluginDataByUniqueName.TryGetValue(uniqueName, out pluginData);
        }

        public async Task<IEnumerable<IPanelPluginInformation>> QueryPluginInformationAsync()
        {
            // Runs synchronously and returns the internal list itself. The list is complete only
            // once OnImportsSatisfied has run.
            return _panelPlugins;
        }

        private static PanelPresentation GetSupportedPresentations(PluginData pluginData)
        {
            switch (pluginData.SupportedPanelSizes)
            {
                case SupportedPanelSizes.Large:
                    return PanelPresentation.Full;
                case SupportedPanelSizes.Small:
                    return PanelPresentation.Compact;
                case SupportedPanelSizes.LargeAndSmall:
                    // LargeAndSmall sets both flags, so GPluginSession.Initialize later reports 0
                    // for such a plugin because Full is present.
                    return PanelPresentation.Full | PanelPresentation.Compact;
                default:
                    // An unrecognized size is asserted and mapped to a presentation with no flags
                    // set.
                    Log.Assert(0u, false, "Unexpected/unknown value for PluginData.SupportedPanelSizes.");
                    return (PanelPresentation)0;
            }
        }
    }
}
