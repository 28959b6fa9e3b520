/*
 * Holds the fixed description of one plugin entry that LabviewAssemblySupport read from a DLL. Its
 * constructor turns the native presentation bitfield into a list of PanelPresentation values.
 */
using System.Collections.Generic;
using NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Internal
{
    /// <summary>
    /// Represents minimal information about a plugin
    /// dll and the plugin it contains so it can be shown
    /// in the discovery without launching the dll's editor.
    /// </summary>
    internal sealed class LvPluginInformation : IHostedPluginInformation
    {
        public LvPluginInformation(string dllPath, string uniqueName, string displayName, string viName, uint supportedPresentationsBitfield)
        {
            Path = dllPath;
            UniqueName = uniqueName;
            DisplayName = displayName;
            ViName = viName;
            SupportedPresentations = ConvertSupportedPresentationsBitfieldToEnumerable(supportedPresentationsBitfield);
        }

        public string Path { get; }

        public string UniqueName { get; }

        public string DisplayName { get; }

        public string ViName { get; }

        public IEnumerable<PanelPresentation> SupportedPresentations { get; }

        private static IEnumerable<PanelPresentation> ConvertSupportedPresentationsBitfieldToEnumerable(uint bitfield)
        {
            var supportedPresentations = new List<PanelPresentation>();
            // Bit 0 (value 1) adds Main, and bit 1 (value 2) adds Thumbnail. For example, 3 yields
            // both, 2 yields only Thumbnail, 0 yields an empty list, and other bits are ignored.
            if ((bitfield & (1u << (int)LargePanelBit)) != 0)
            {
                supportedPresentations.Add(PanelPresentation.Main);
            }

            if ((bitfield & (1u << (int)SmallPanelBit)) != 0)
            {
                supportedPresentations.Add(PanelPresentation.Thumbnail);
            }

            return supportedPresentations;
        }

        /// <summary>
        /// These are bit positions, not masks; LabviewPluginSupport also passes them to the launch
        /// call to choose a presentation.
        /// </summary>
        public const uint LargePanelBit = 0;
        public const uint SmallPanelBit = 1;
    }
}
