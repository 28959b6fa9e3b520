using NationalInstruments.InstrumentFramework.Plugins;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Identifies a single g.Plugin. We use this type to
    /// create a plugin group and/or place a plugin into a project.
    /// </summary>
    internal sealed class GPluginInformation : IPanelPluginInformation
    {
        /// <summary>
        /// Defines a <see cref="GPluginInformation"/>
        /// </summary>
        /// <param name="dllPath">Path of the dll for the plugin</param>
        /// <param name="uniqueName">Unique name of the plugin</param>
        /// <param name="viName">VI name of the plugin</param>
        /// <param name="groupName">The name of the group for which this plugin belongs</param>
        /// <param name="panelType">The type/category/group for which this plugin will be displayed as on the Measurement Plug-In palettes of LabVIEW NXG</param>
        /// <param name="supportedPresentations">Defines the sizes supported by the plugin panel</param>
        public GPluginInformation(string dllPath, string uniqueName, string displayName, string viName, string groupName, string panelType, PanelPresentation supportedPresentations)
        {
            // Values are stored as given; none are checked for null or empty.
            Path = dllPath;
            UniqueName = uniqueName;
            DisplayName = displayName;
            VIName = viName;
            GroupName = groupName;
            PanelType = panelType;
            // May be a combination of flags, such as Full | Compact when both sizes are supported.
            SupportedPresentations = supportedPresentations;
        }

        /// <inheritdoc/>
        public string Path { get; }

        /// <inheritdoc/>
        public string UniqueName { get; }

        /// <inheritdoc/>
        public string DisplayName { get; }

        /// <inheritdoc/>
        public string GroupName { get; }

        /// <inheritdoc/>
        public string PanelType { get; }

        /// <inheritdoc/>
        public string VIName { get; }


        /// <inheritdoc/>
        public PanelPresentation SupportedPresentations { get; }
    }
}
