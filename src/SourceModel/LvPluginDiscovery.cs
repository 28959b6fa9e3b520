/*
 * Keeps a cache of the plugins found in the DLLs of the plugin directory, keyed by DLL path.
 * GetLabviewPlugins returns nothing when preferences disallow hosted or LabVIEW plugins. Otherwise
 * it rescans through UpdatePlugins and flattens every cached DLL's plugins into one list. A rescan
 * keeps DLLs whose last write time is unchanged, drops ones that vanished or changed, and reads
 * new or changed ones through LabviewAssemblySupport. Unique names must be distinct across all
 * DLLs. GetPluginInformation only searches the cache, so it sees what the last scan found.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using NationalInstruments.InstrumentFramework.HostedContent;
using NationalInstruments.InstrumentFramework.LvDllDocument.Internal;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Labview Plugin Discovery 
    /// </summary>
    internal sealed class LvPluginDiscovery
    {
        /// <summary>
        /// Created on first access to Instance, with no locking.
        /// </summary>
        private static LvPluginDiscovery singleton;

        private LvPluginDiscovery()
        {
            AssemblyInformationForLocation = new Dictionary<string, LabviewAssemblyInformation>();
        }

        /// <summary>
        /// The singleton LvPluginDiscovery instance
        /// </summary>
        public static LvPluginDiscovery Instance
        {
            get
            {
                if (singleton == null)
                {
                    singleton = new LvPluginDiscovery();
                }
                return singleton;
            }
        }

        private IDictionary<string, LabviewAssemblyInformation> AssemblyInformationForLocation { get; }

        internal LvPluginInformation GetPluginInformation(string uniqueName)
        {
            // Returns the first cached entry with the given name, or null when none matches; no
            // rescan happens here.
            foreach (var assemblyInformation in AssemblyInformationForLocation.Values)
            {
                if (assemblyInformation.TryGetLvPluginInformation(uniqueName, out var pluginInformation))
                {
                    return pluginInformation;
                }
            }

            return null;
        }

        internal IEnumerable<IHostedPluginInformation> GetLabviewPlugins()
        {
            if (!HostedApplicationsPreferences.AreHostedApplicationsAllowed ||
                !HostedApplicationsPreferences.AreLabviewPluginsAllowed)
            {
                return Enumerable.Empty<IHostedPluginInformation>();
            }

            // Every call rescans the directory before the cache is read.
            UpdatePlugins();

            var list = new List<IHostedPluginInformation>();
            foreach (var assemblyInformation in AssemblyInformationForLocation.Values)
            {
                foreach (var pluginInformation in assemblyInformation.LabviewPluginInformationList)
                {
                    list.Add(pluginInformation);
                }
            }

            return list;
        }

        /// <summary>
        /// This searches all the files in the directory for dlls, ignores ones it has seen with the same last write time
        /// and then finds all the plugins within the new dlls and adds them to AssemblyInformationForLocation.
        /// </summary>
        private void UpdatePlugins()
        {
            // When the directory is missing, every cached DLL and plugin entry is dropped.
            if (!LongPathDirectory.Exists(HostedApplicationsUtility.LabviewPluginsDirectory))
            {
                foreach (var assemblyInformation in AssemblyInformationForLocation.Values)
                {
                    assemblyInformation.Clear();
                }

                AssemblyInformationForLocation.Clear();
                return;
            }

            var allAssemblies = LongPathDirectory.GetFiles(HostedApplicationsUtility.LabviewPluginsDirectory, "*.dll");
            var temporaryAssemblyInformationForLocation = new Dictionary<string, LabviewAssemblyInformation>();
            foreach (var assemblyPath in allAssemblies)
            {
                // Each new record captures the file's current write time and starts with no
                // plugins.
                temporaryAssemblyInformationForLocation.Add(assemblyPath, new LabviewAssemblyInformation(assemblyPath));
            }

            var locationsToRemove = new HashSet<string>();
            foreach (var pair in AssemblyInformationForLocation)
            {
                var assemblyPath = pair.Key;
                var assemblyInformation = pair.Value;
                var remove = true;
                // A cached DLL is kept only if its path is still present with an identical UTC
                // write time. Kept paths are removed from the temporary map, so it ends up holding
                // only new or changed DLLs.
                if (temporaryAssemblyInformationForLocation.TryGetValue(assemblyPath, out var temporaryAssemblyInformation)
                    && assemblyInformation.LastWriteTime == temporaryAssemblyInformation.LastWriteTime)
                {
                    remove = false;
                    temporaryAssemblyInformationForLocation.Remove(assemblyPath);
                }

                if (remove)
                {
                    locationsToRemove.Add(assemblyPath);
                }
            }

            // Removal happens after the loop because changing a dictionary while enumerating it
            // throws.
            foreach (var locationToRemove in locationsToRemove)
            {
                AssemblyInformationForLocation.Remove(locationToRemove);
            }

            // Names from the kept DLLs are seeded first, so an already cached plugin keeps its
            // name over a new DLL that claims the same one.
            var namesSeen = new HashSet<string>();
            foreach (var assemblyInformation in AssemblyInformationForLocation.Values)
            {
                EnumerableHelper.AddRange(namesSeen, assemblyInformation.UniqueNameList);
            }

            var invalidAssemblies = new List<string>();
            foreach (var locationAssemblyInformationPair in temporaryAssemblyInformationForLocation)
            {
                var assemblyPath = locationAssemblyInformationPair.Key;
                var assemblyInformation = locationAssemblyInformationPair.Value;
                var validationResult =
                    LabviewAssemblySupport.Instance.TryGetAssemblyPlugins(assemblyPath, out var pluginInformationEnumerable);
                // Only a result equal to the shared load-failure result is listed as invalid;
                // failed version checks are not listed here.
                if (validationResult == LabviewAssemblySupport.InvalidAssemblyValidationResult)
                {
                    invalidAssemblies.Add(LongPath.GetFileName(assemblyPath));
                }

                // On any failure the enumerable is empty. The DLL is still cached below with its
                // write time and no plugins, so it is not read again until the file changes.
                foreach (var pluginInformation in pluginInformationEnumerable)
                {
                    string uniqueName = pluginInformation.UniqueName;
                    if (namesSeen.Contains(uniqueName))
                    {
                        // Each duplicate is reported separately and skipped, and the first DLL to
                        // claim the name keeps it.
                        NIMessageBox.Show(
                            string.Format(Strings.DuplicatedPluginErrorMessage, uniqueName),
                            Strings.DuplicatedPluginErrorTitle);
                        continue;
                    }

                    namesSeen.Add(uniqueName);
                    assemblyInformation.TryAddLvPluginInformation(uniqueName, pluginInformation);
                }

                AssemblyInformationForLocation.Add(assemblyPath, assemblyInformation);
            }

            // One failed DLL gets a single-name message; several get one message listing their
            // file names on separate lines.
            if (invalidAssemblies.Count == 1)
            {
                NIMessageBox.Show(
                    string.Format(Strings.InvalidAssemblyMessageFormat, invalidAssemblies.First()),
                    Strings.InvalidAssemblyTitle);
            }
            else if (invalidAssemblies.Count > 1)
            {
                NIMessageBox.Show(string.Format(
                        Strings.InvalidAssembliesMessageFormat, Environment.NewLine + string.Join(Environment.NewLine, invalidAssemblies)),
                    Strings.InvalidAssembliesTitle);
            }
        }

        #region Nested type: LabviewAssemblyInformation

        /// <summary>
        /// Per-DLL cache record: the file's write time when scanned and its plugins keyed by unique
        /// name.
        /// </summary>
        private sealed class LabviewAssemblyInformation
        {
            public LabviewAssemblyInformation(string assemblyPath)
            {
                // The UTC last write time is the change stamp that UpdatePlugins compares on the
                // next scan.
                LastWriteTime = LongPathFile.GetLastWriteTimeUtc(assemblyPath);
            }

            public DateTime LastWriteTime { get; }

            /// <summary>
            /// These properties return the dictionary's live key and value collections rather than
            /// copies.
            /// </summary>
            public IEnumerable<string> UniqueNameList => pluginInformationForName.Keys;

            public IEnumerable<LvPluginInformation> LabviewPluginInformationList => pluginInformationForName.Values;

            private readonly IDictionary<string, LvPluginInformation> pluginInformationForName = new Dictionary<string, LvPluginInformation>();

            public bool TryAddLvPluginInformation(string uniqueName, LvPluginInformation pluginInformation)
            {
                // A name already present is rejected and false is returned, leaving the existing
                // entry in place.
                if (pluginInformationForName.ContainsKey(uniqueName))
                {
                    return false;
                }

                pluginInformationForName.Add(uniqueName, pluginInformation);
                return true;
            }

            public bool TryGetLvPluginInformation(string uniqueName, out LvPluginInformation pluginInformation)
            {
                return pluginInformationForName.TryGetValue(uniqueName, out pluginInformation);
            }

            /// <summary>
            /// Empties this DLL's plugin map; UpdatePlugins calls it before dropping all records
            /// when the directory is missing.
            /// </summary>
            public void Clear()
            {
                pluginInformationForName.Clear();
            }
        }

        #endregion
    }
}
