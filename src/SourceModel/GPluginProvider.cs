/*
 * Collects the plugin data discovered through composition, keeps one entry per unique name, and
 * offers the entries as panel plugin descriptions and through a lookup by name. OnImportsSatisfied
 * runs after the imports are set and fills the dictionary and the description list together. It
 * also raises warning toasts for duplicate names and for file load errors reported by
 * GPluginCompositionManager. Clicking a toast category opens a message box built from the Details
 * of every toast in it.
 */
using Microsoft.Win32;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Composition;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.LvDllDocument.Internal;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.Shell;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    [Export(typeof(GPluginProvider))]
    [Export(typeof(IPanelPluginProvider))]
    public class GPluginProvider : IPanelPluginProvider, IPartImportsSatisfiedNotification
    {
        public string PluginType { get; } = InstrumentFramework.Resources.Strings.GPluginProviderName;

        public Core.BindingKeyword ModelDefinitionType { get; } = GPluginDefinition.ModelDefinitionTypeKeyword;

        [Import]
        public ICompositionHost Host { get; set; }

        [ImportMany]
        public System.Collections.Generic.IEnumerable<System.Lazy<PluginData>> DiscoveredGPluginData { get; set; }

        private ToastNotificationManager ToastNotificationManager
        {
            // Resolved from the composition host on every access rather than stored.
            get { return Host.GetSharedExportedValue<ToastNotificationManager>(); }
        }

        public void OnImportsSatisfied()
        {
            var duplicatedUniqueNames = new System.Collections.Generic.List<string>();

            // Aggregate the plugin datas
            foreach (var pluginDataLazy in DiscoveredGPluginData)
            {
                // Reading Value creates each lazily exported data object here, once per import.
                var pluginData = pluginDataLazy.Value;

                // Data with a null or empty unique name is skipped silently: it is neither listed
                // nor reported.
                if (!string.IsNullOrEmpty(pluginData.UniqueName))
                {
                    // The first data seen for a name wins and each later one adds the name again,
                    // so three plugins sharing a name produce two list entries and two toasts.
                    if (_pluginDataByUniqueName.ContainsKey(pluginData.UniqueName))
                    {
                        duplicatedUniqueNames.Add(pluginData.UniqueName);
                    }
                    else
                    {
                        _pluginDataByUniqueName.Add(pluginData.UniqueName, pluginData);
                        _panelPlugins.Add(new GPluginDescription(pluginData));
                    }
                }
            }

            // Check for and warn about duplicate plugin unique names
            if(duplicatedUniqueNames.Any())
            {
                // All duplicate toasts share one category, whose click action receives them
                // together.
                var category = new ToastNotificationCategory(Strings.DuplicatedPluginErrorTitle, null, ToastClickPopupActionForNameConflict, "GPluginDocument_LabVIEWPluginConflicts");
                var toasts = new System.Collections.Generic.List<ToastNotification>();
                foreach (var name in duplicatedUniqueNames)
                {
                    var toast = new GPluginProviderToastNotification(category, Strings.DuplicatedPluginErrorTitle, name);
                    toasts.Add(toast);
                }

                ToastNotificationManager.AddToasts(toasts);
            }

            var loadErrors = GPluginCompositionManager.GetAllFileLoadErrorMessages();
            // Check for and warn about failed plugin loads.
            if (loadErrors.Any())
            {
                // The category title carries the error count; for example, three messages format
                // the title with 3.
                var category = new ToastNotificationCategory(string.Format(Strings.ErrorsLoadingPluginsTitle, loadErrors.Count), null, ToastClickPopupActionForLoadError, "GPluginDocument_ErrorsLoadingLabVIEWPlugins");
                var toasts = new System.Collections.Generic.List<ToastNotification>();
                foreach (var error in loadErrors)
                {
                    var toast = new GPluginProviderToastNotification(
                        category,
                        Strings.ErrorLoadingPluginTitle,
                        error);
                    toasts.Add(toast);
                }

                ToastNotificationManager.AddToasts(toasts);
            }
        }

        public bool TryGetGPluginDataFromUniqueName(string uniqueName, out PluginData pluginData)
        {
            // Lookup uses the dictionary's default case-sensitive comparer, and a null name throws
            // ArgumentNullException.
            return _pluginDataByUniqueName.TryGetValue(uniqueName, out pluginData);
        }

        public async Task<System.Collections.Generic.IEnumerable<PanelPluginDescription>> QueryPluginInformationAsync()
        {
            // Returns the live list built in OnImportsSatisfied, which is empty if read before the
            // imports are satisfied.
            return _panelPlugins;
        }

        private void ToastClickPopupActionForNameConflict(System.Collections.Generic.IReadOnlyList<ToastNotification> toasts)
        {
            string messageBody = string.Empty;
            // Every toast in the category is cast to GPluginProviderToastNotification and adds one
            // line per duplicate name.
            foreach (GPluginProviderToastNotification toast in toasts)
            {
                messageBody += string.Format(Strings.DuplicatedPluginErrorListItem, toast.Details) + System.Environment.NewLine;
            }

            Core.NIMessageBox.Show(string.Format(Strings.DuplicatedPluginErrorMessage, messageBody), toasts.First().Category.MultipleToastsLabel);
        }

        private void ToastClickPopupActionForLoadError(System.Collections.Generic.IReadOnlyList<ToastNotification> toasts)
        {
            // The caller passes the toasts of one category; a single error is shown with its own
            // label as the title.
            if (toasts.Count == 1)
            {
                // Only a single toast, display as normal.
                GPluginProviderToastNotification toast = (GPluginProviderToastNotification)toasts.Single();
                Core.NIMessageBox.Show(toast.Details, toast.Label);
            }
            else
            {
                // Multiple toasts, list all errors in a single message box.
                var errorString = string.Empty;
                for (int i = 0; i < toasts.Count; i++)
                {
                    GPluginProviderToastNotification toast = (GPluginProviderToastNotification)toasts.ElementAt(i);
                    // Errors are numbered from one against the total; with three toasts the
                    // headers are formatted with (1, 3), (2, 3) and (3, 3).
                    errorString += string.Format(Strings.ErrorsLoadingPluginsNumberedHeader, i + 1, toasts.Count);
                    errorString += System.Environment.NewLine + toast.Details + System.Environment.NewLine + System.Environment.NewLine;
                }

                Core.NIMessageBox.Show(errorString, toasts.First().Category.MultipleToastsLabel);
            }
        }

        /// <summary>
        /// Filled in step with the dictionary: one description per accepted unique name, in
        /// discovery order.
        /// </summary>
        private readonly System.Collections.Generic.List<GPluginDescription> _panelPlugins = new System.Collections.Generic.List<GPluginDescription>();
        private readonly System.Collections.Generic.Dictionary<string, PluginData> _pluginDataByUniqueName = new System.Collections.Generic.Dictionary<string, PluginData>();

        private sealed class GPluginProviderToastNotification : ToastNotification
        {
            /// <summary>
            /// The text the click actions put in the message box body.
            /// </summary>
            public readonly string Details;

            public GPluginProviderToastNotification(ToastNotificationCategory category, string label, string details)
                : base(category, label, Core.PlatformBrushes.NIWarning, "/NationalInstruments.InstrumentFramework.LvDllDocument.Plugin;component/Resources/ninegridimages/ToastNotification_Warning.xml", 1.0, System.DateTime.Now)
            {
                Details = details;
            }
        }
    }
}
