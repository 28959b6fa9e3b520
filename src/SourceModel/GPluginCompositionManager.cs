#pragma warning disable CS1591
using System.Collections.Generic;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using System.ComponentModel.Composition.Primitives;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Uses .gplugindata files to export PluginData objects to the composition container.
    /// </summary>
    [ExportDynamicComposition(typeof(GPluginCompositionManager), new[] { MetadataFileExtension })]
    public class GPluginCompositionManager : DynamicComposition
    {
        #region Static Data

        /// <summary>
        /// This is the filename extension we use to recognize the metadata
        /// files for g-plugins.
        /// </summary>
        public const string MetadataFileExtension = ".gplugindata";

        // Keyed by metadata file path, so a later failed load of the same file replaces its
        // earlier messages rather than adding to them. Entries are never removed here, so a file
        // that later loads cleanly keeps its old errors.
        private static readonly Dictionary<string, IReadOnlyList<string>> _savedFileLoadErrors = new Dictionary<string, IReadOnlyList<string>>();
        // Guards the dictionary, since loads and error queries may run on different threads.
        private static readonly object _fileErrorsLock = new object();

        /// <summary>
        /// Collects all error messages that occurred during load of plugin metadata files.
        /// </summary>
        /// <returns>A list of all error messages that occurred during load of plugin metadata files.</returns>
        public static List<string> GetAllFileLoadErrorMessages()
        {
            lock (_fileErrorsLock)
            {
                // A fresh list is built under the lock so callers never enumerate the shared
                // dictionary after the lock is released.
                var result = new List<string>();
                foreach (var fileToErrorMessagesMapEntry in _savedFileLoadErrors)
                {
                    // One formatted message per failing file, with that file's individual errors
                    // joined by newlines.
                    result.Add(string.Format(Strings.ErrorLoadingPluginMetadataFile, fileToErrorMessagesMapEntry.Key,
                        string.Join(System.Environment.NewLine, fileToErrorMessagesMapEntry.Value)));
                }

                return result;
            }
        }
        #endregion

        #region Public Overrides

        /// <summary>
        /// Implementation of DynamicComposition.UpdateMetadata, which provides
        /// exports of PluginData instances based on .gplugindata files.
        /// </summary>
        /// <param name="filePath">Path to the metadata file containing plugin registration information.</param>
        /// <param name="compositionHost">Composition host object of this application.</param>
        /// <param name="dynamicHost">Object which tracks whether this dynamic composition manager is being queried during design time or runtime.</param>
        /// <returns>List of exports for this plugin</returns>
        public override IEnumerable<Export> UpdateMetadata(string filePath, ICompositionHost compositionHost, IDynamicCompositionHost dynamicHost)
        {
            var exports = new List<Export>();
            // The metadata loader returns null whenever any validation or IO error was collected,
            // so a non-null result means the file had no errors at all.
            var data = GPluginMetadata.LoadMetadata(filePath, out var errorMessages);

            if (data == null)
            {
                // Nothing is exported for a failing file; the errors are kept so they can be shown
                // later.
                SaveFileLoadErrors(filePath, errorMessages);
                return exports;
            }

            foreach (var plugin in data.Plugins)
            {
                var metadata = plugin.Metadata;

                // Registers each plugin in the dynamic composition cache so later runs can
                // recreate the export from the cached metadata without reparsing the file.
                dynamicHost.AddDynamicCompositionCacheExport(
                    typeof(GPluginCompositionManager).FullName, filePath, PluginData.ProviderId,
                    plugin.ExportType, metadata);

                // The creator is deferred, so the PluginData object is only rebuilt from its
                // serialized metadata when the export is first requested.
                exports.Add(new Export(plugin.ExportType, metadata,
                    () => GetExportCreator(filePath, PluginData.ProviderId, metadata, compositionHost)));
            }

            return exports;
        }

        /// <summary>
        /// Implementation of DynamicComposition.GetExportCreator, which constructs a PluginData
        /// instance from the registration information it receives.
        /// </summary>
        /// <param name="filePath">Path to the metadata file containing plugin registration information.</param>
        /// <param name="providerId">The string identifier of the provider used in registration. In our case, this is "GPluginData" since we use that as our provider Id.</param>
        /// <param name="metadata">A dictionary of key/value pairs that describe the metadata of this plugin.</param>
        /// <param name="host">Composition host object of this application.</param>
        /// <returns>Returns null if data CANNOT be created for the given providerId and metadata.</returns>
        public override object? GetExportCreator(string filePath, string providerId, IDictionary<string, object> metadata, ICompositionHost host)
        {
            // Only metadata registered under this manager's provider id can be turned into
            // PluginData; anything else yields null.
            if (providerId != PluginData.ProviderId)
            {
                return null;
            }

            // May also return null when the metadata lacks the serialized PluginData entry.
            return PluginData.CreateFromMetadata(metadata);
        }

        private static void SaveFileLoadErrors(string filePath, List<string> errorMessages)
        {
            lock (_fileErrorsLock)
            {
                // Replaces any previous errors for the same path.
                _savedFileLoadErrors[filePath] = errorMessages;
            }
        }
        #endregion
    }
}
