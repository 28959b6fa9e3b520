/*
 * Adapts one discovered PluginData to the panel plugin description used to list and create panels.
 * Names and panel type are forwarded from the data on each read, while the supported presentations
 * are mapped once in the constructor. When a panel is created, InitializeNewPanel stamps the new
 * definition with this plugin's unique name and then applies the command-line configuration to it.
 */
using System.Diagnostics.CodeAnalysis;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    [SuppressMessage(
        "Microsoft.Design",
        "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "This object is owned by the GPluginProvider and is effectively a singleton.")]
    internal sealed class GPluginDescription : PanelPluginDescription
    {
        private readonly PluginData _pluginData;

        public GPluginDescription(PluginData pluginData)
        {
            // The data must be non-null, because the constructor reads its panel sizes
            // immediately.
            _pluginData = pluginData;
            SupportedPresentations = GetSupportedPresentations(pluginData);
        }

        public override string UniqueName
        {
            get { return _pluginData.UniqueName; }
        }

        public override string DisplayName
        {
            get { return _pluginData.DisplayName; }
        }

        public override string GroupName
        {
            get { return _pluginData.GroupName; }
        }

        public override string PanelType
        {
            get { return _pluginData.PanelType; }
        }

        public override PanelPresentation SupportedPresentations { get; }

        public override void InitializeNewPanel(PanelInitializationInfo initializationInfo)
        {
            // Set the definition's plugin unique name, which determines which plugin will actually launch
            var definition = (GPluginDefinition)initializationInfo.Definition;
            definition.UniqueName = UniqueName;
            definition.ApplyCommandLineConfiguration(initializationInfo.PluginConfiguration);
        }

        private static PanelPresentation GetSupportedPresentations(PluginData pluginData)
        {
            // Maps the size enum to presentation flags; LargeAndSmall becomes both flags combined,
            // so callers can test each one with a bitwise AND.
            switch (pluginData.SupportedPanelSizes)
            {
                case SupportedPanelSizes.Large:
                    return PanelPresentation.Large;
                    
                case SupportedPanelSizes.Small:
                    return PanelPresentation.Small;
                    
                case SupportedPanelSizes.LargeAndSmall:
                    return PanelPresentation.Large | PanelPresentation.Small;

                default:
                    // An unknown size asserts and yields the zero value, which has neither flag
                    // set.
                    Core.Log.Assert(0, false, "Unexpected/unknown value for PluginData.SupportedPanelSizes.");
                    return (PanelPresentation)0;
            }
        }
    }
}
