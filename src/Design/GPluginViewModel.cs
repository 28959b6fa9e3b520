/*
 * Exposes a rooted plugin definition to the editor view and turns its plugin data into the options
 * used to host its VI. Every property reads through TryGetRootedDefinition, so a missing or
 * unrooted definition yields null, false or Large, and the setters do nothing. Each setter wraps
 * its write in a transaction from the definition's manager. The host options are built once per
 * instance by a Lazy. They pick a global, project or uniquely named context from the plugin data
 * and, when a preference allows, add directories found once per process from the registry.
 */
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using NationalInstruments.Core.IO;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using System.IO;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    internal sealed class GPluginViewModel : DocumentEditControlViewModel
    {
        /// <summary>
        /// Built once per process on first use and shared by every view model, so later registry or
        /// disk changes are not seen.
        /// </summary>
        private static readonly Lazy<IReadOnlyList<string>> _labviewApplicationSearchDirectories = new Lazy<IReadOnlyList<string>>(GenerateLabviewApplicationSearchDirectories);

        public GPluginViewModel()
        {
            // Deferred until the first HostVIOptions read. Lazy caches a null result, and also the
            // NotSupportedException thrown for an unknown context, returning or rethrowing it on
            // every later read.
            _hostVIOptions = new Lazy<HostVIOptions>(GenerateHostVIOptionsFromPluginData);
        }

        public GPluginDocument GPluginDocument
        {
            get { return (GPluginDocument)Document; }
        }

        public GPluginDefinition GPluginDefinition
        {
            get { return TryGetRootedDefinition(out GPluginDefinition definition) ? definition : null; }
        }

        public HostVIOptions HostVIOptions
        {
            get { return _hostVIOptions.Value; }
        }

        public Plugins.PanelPresentation PanelPresentation
        {
            get { return GPluginDefinition?.PanelPresentation ?? Plugins.PanelPresentation.Large; }
        }

        public string DisplayName
        {
            get { return GPluginDefinition?.PluginData.DisplayName; }
        }

        public bool IsRunning
        {
            get { return GPluginDefinition?.IsRunning ?? false; }
            set
            {
                // If the definition is missing or not rooted, the new value is dropped without
                // error. Unlike the configuration setters, this one uses a NonUser purpose and
                // CommitAndDiscardUnsafely instead of Commit.
                if (TryGetRootedDefinition(out GPluginDefinition definition))
                {
                    using (var transaction = definition.TransactionManager.BeginTransaction("Updating running status", TransactionPurpose.NonUser))
                    {
                        definition.IsRunning = value;
                        transaction.CommitAndDiscardUnsafely();
                    }
                }
            }
        }

        public string EditTimeConfiguration
        {
            get { return GPluginDefinition?.EditTimeConfiguration; }
            set
            {
                if (TryGetRootedDefinition(out GPluginDefinition definition))
                {
                    // Each assignment is its own User-purpose transaction, committed before the
                    // using block disposes it.
                    using (var transaction = definition.TransactionManager.BeginTransaction("Updating edit time configuration", TransactionPurpose.User))
                    {
                        definition.EditTimeConfiguration = value;
                        transaction.Commit();
                    }
                }
            }
        }

        public string RunTimeConfiguration
        {
            get { return GPluginDefinition?.RunTimeConfiguration; }
            set
            {
                if (TryGetRootedDefinition(out GPluginDefinition definition))
                {
                    using (var transaction = definition.TransactionManager.BeginTransaction("Updating run time configuration", TransactionPurpose.User))
                    {
                        definition.RunTimeConfiguration = value;
                        transaction.Commit();
                    }
                }
            }
        }

        private static IReadOnlyList<string> GenerateLabviewApplicationSearchDirectories()
        {
            List<string> labviewApplicationSearchDirectories = new List<string>();

            // Helper to add a directory if it exists
            void AddIfExists(string pathToAdd, bool recursive)
            {
                // Missing directories are skipped; with recursive set, the entry is stored with a
                // trailing "*" path segment instead of the bare directory.
                if(LongPathDirectory.Exists(pathToAdd))
                {
                    if(recursive)
                    {
                        pathToAdd = LongPath.Combine(pathToAdd, "*");
                    }
                    labviewApplicationSearchDirectories.Add(pathToAdd);
                }
            }

            
            // An unparsable version string leaves the list empty. ToString(2) keeps only major and
            // minor, so a version such as 21.0.1 selects the registry key ending in 21.0, whose
            // Path value is the installation root.
            if(System.Version.TryParse(Exports.LabVIEWVersion, out System.Version labviewVersion) && labviewVersion.Major >= 0 && labviewVersion.Minor >= 0)
            {
                var version = labviewVersion.ToString(2);

                var registryValue = Registry.GetValue($@"HKEY_LOCAL_MACHINE\SOFTWARE\National Instruments\LabVIEW\{version}", "Path", null) as string;
                if(registryValue != null && !string.IsNullOrEmpty(registryValue))
                {
                    // Only these three subfolders of the installation root are added, each
                    // recursively, in this order.
                    AddIfExists(LongPath.Combine(registryValue, "vi.lib"), true);
                    AddIfExists(LongPath.Combine(registryValue, "user.lib"), true);
                    AddIfExists(LongPath.Combine(registryValue, "instr.lib"), true);
                }
            }

            return labviewApplicationSearchDirectories;
        }

        private bool TryGetRootedDefinition(out GPluginDefinition definition)
        {
            definition = GPluginDocument.GPluginDefinition;
            // A definition that exists but is not rooted is treated like none, so callers get
            // false and a null out value.
            if (definition?.Rooted != true)
            {
                definition = null;
            }

            return definition != null;
        }

        private HostVIOptions GenerateHostVIOptionsFromPluginData()
        {
            var pluginData = GPluginDefinition?.PluginData;
            if (pluginData == null)
            {
                return null;
            }

            // The preference is read each time options are built, but with the Lazy caching that
            // is once per view model.
            var searchDirectories = PluginsPreferences.AddVISearchPathsForGPluginsEnabled ? _labviewApplicationSearchDirectories.Value : Enumerable.Empty<string>();

            var viPath = pluginData.VIPath;
            var loadInDebugMode = pluginData.DebuggingEnabled;
            var reentrantExecution = pluginData.ReentrantExecutionEnabled;

            HostVIOptions hostVIOptions;
            // Every branch passes true and HandledExternally the same way. Only the context
            // differs: Project adds the plugin's ProjectPath and Unique adds a name from
            // CalculateUniqueContextName.
            switch (pluginData.ApplicationContext)
            {
                case ApplicationContext.Global:
                    hostVIOptions = HostVIOptions.CreateForGlobalContext(viPath, loadInDebugMode, reentrantExecution, true, searchDirectories, VIShutdownBehavior.HandledExternally);
                    break;

                case ApplicationContext.Project:
                    hostVIOptions = HostVIOptions.CreateForProjectContext(viPath, pluginData.ProjectPath, loadInDebugMode, reentrantExecution, true, searchDirectories, VIShutdownBehavior.HandledExternally);
                    break;

                case ApplicationContext.Unique:
                    hostVIOptions = HostVIOptions.CreateForNamedContext(viPath, CalculateUniqueContextName(), loadInDebugMode, reentrantExecution, true, searchDirectories, VIShutdownBehavior.HandledExternally);
                    break;

                default:
                    throw new NotSupportedException($"Running VI in ApplicationContext of type {pluginData.ApplicationContext} is not supported");
            }

            return hostVIOptions;
        }

        /// <summary>
        /// For a project file A, an element B and a panel C this returns "A - B - C"; a null
        /// DisplayName leaves the last part empty.
        /// </summary>
        private string CalculateUniqueContextName()
        {
            // Generate a unique name, to provide a unique process, based on:
            //  The project file name (guaranteed unique)
            //  The name of the element containing this panel (e.g. "Measurement")
            //  The panel's display name (e.g. "My First Panel")
            var projectName = Document.Envoy.Project.ProjectFileName;
            // The last part of the name of the envoy that references this document's envoy
            // manager.
            var elementName = Document.Envoy.EnvoyManager.ReferencingEnvoy.Name.Last;
            var panelName = DisplayName;

            return $"{projectName} - {elementName} - {panelName}";
        }
        private readonly Lazy<HostVIOptions> _hostVIOptions;
    }
}
