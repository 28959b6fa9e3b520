/*
 * Sets up the shared scaffolding for the tests. PluginsFolder makes a uniquely named temporary
 * directory and writes .gplugindata metadata into it. It also compiles a native LV plug-in library
 * from native/lvplugin.c with gcc. CreateHost then composes a CompositionHost over that directory
 * and the plug-in assembly. HostSteps takes that host and a Project, places a panel of either kind
 * and returns its definition for the test to inspect. VIHostStandIn binds four exported functions
 * of the VI host interop library, so tests can register, destroy and count posted events.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using Xunit;
using HostedContent = NationalInstruments.InstrumentFramework.HostedContent;

// The plug-in keeps process-wide state (load errors, discovery, sessions), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Tests
{
    /// <summary>
    /// A plug-ins folder of the test's own, and the stand-in host over the plug-in assembly.
    /// </summary>
    internal sealed class PluginsFolder : IDisposable
    {
        public PluginsFolder()
        {
            // A fresh GUID in "N" form (32 hex digits, no hyphens) gives each test its own folder,
            // so discovery in one test does not pick up files written by another.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "lvdll-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
        }

        public string Path { get; }

        /// <summary>
        /// Joins a name onto the folder. Callers also pass relative paths such as "vis/Scope.vi",
        /// to compare against the absolute paths the plug-in reports.
        /// </summary>
        public string File(string name) => System.IO.Path.Combine(Path, name);

        /// <summary>
        /// Writes a .gplugindata file with the given PluginData elements.
        /// </summary>
        public string WriteMetadata(string name, params string[] pluginData)
        {
            string path = File(name);
            // Each element is pasted in unescaped, so the caller's strings must already be valid
            // XML. With no elements the result is an empty Plugins list.
            System.IO.File.WriteAllText(path,
                "<GPluginMetadata xmlns=\"http://www.ni.com/InstrumentStudio/GPluginMetadata\"><Plugins>" + string.Join(string.Empty, pluginData) + "</Plugins></GPluginMetadata>");
            return path;
        }

        /// <summary>
        /// Builds one PluginData element. VIPath is always vis/&lt;uniqueName&gt;.vi and
        /// DisplayName is the name plus " Panel", so "Scope" gives "Scope Panel", which the tests
        /// assert later. The extra attribute text is spliced in raw before the closing tag.
        /// </summary>
        public static string Plugin(string uniqueName, string sizes = "LargeAndSmall", string context = "Global", string extra = "") =>
            $"<PluginData UniqueName=\"{uniqueName}\" DisplayName=\"{uniqueName} Panel\" SupportedPanelSizes=\"{sizes}\" GroupName=\"Group\" PanelType=\"Scope\" VIPath=\"vis/{uniqueName}.vi\" ApplicationContext=\"{context}\" {extra}/>";

        /// <summary>
        /// Builds the stand-in LV plug-in DLL into this folder, with its plug-ins (PLUGIN entries)
        /// and versions when given.
        /// </summary>
        public string BuildLvPlugin(string name, string plugins = null, string version = null, string minimumSupportedVersion = null)
        {
            string output = File(name);
            // The C source is read from the native folder beside the test binaries, so it has to
            // be present in the output directory.
            string source = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "native", "lvplugin.c");
            string arguments = $"-shared -fPIC -o \"{output}\" \"{source}\" -lpthread";
            if (plugins != null)
            {
                // The whole -D argument is wrapped in double quotes, and each quote inside the
                // list becomes \" so it reaches the preprocessor intact. For example,
                // PLUGIN("Gauge", ...) is passed as "-DLV_PLUGINS=PLUGIN(\"Gauge\", ...)".
                arguments += " \"-DLV_PLUGINS=" + plugins.Replace("\"", "\\\"") + "\"";
            }

            if (version != null)
            {
                arguments += $" -DLV_VERSION=\\\"{version}\\\"";
            }

            if (minimumSupportedVersion != null)
            {
                arguments += $" -DLV_MINIMUM_SUPPORTED_VERSION=\\\"{minimumSupportedVersion}\\\"";
            }

            // Only standard error is redirected. It is read to the end before WaitForExit, so a
            // full pipe cannot stall gcc, and a non-zero exit fails the test with the compiler's
            // messages.
            var startInfo = new ProcessStartInfo("gcc", arguments) { UseShellExecute = false, RedirectStandardError = true };
            using (Process gcc = Process.Start(startInfo))
            {
                string errors = gcc.StandardError.ReadToEnd();
                gcc.WaitForExit();
                Assert.True(gcc.ExitCode == 0, errors);
            }

            return output;
        }

        /// <summary>
        /// Each call composes a new host over the same folder, so a second host (as in the
        /// save-and-reload test) rediscovers whatever files the folder holds by then.
        /// </summary>
        public CompositionHost CreateHost() => new CompositionHost(Path, typeof(GPluginDefinition).Assembly);

        public void Dispose()
        {
            try
            {
                // Deletes recursively. An IOException, such as a file still in use, is ignored so
                // that cleanup does not replace the test's own outcome.
                Directory.Delete(Path, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// The host's steps for placing and opening panels, as the example does them.
    /// </summary>
    internal static class HostSteps
    {
        /// <summary>
        /// Finds the single palette entry with that unique name (Single throws if there are none or
        /// several) and creates an envoy of the provider's model type. It picks Full presentation
        /// when the plug-in supports it and Compact otherwise. Finally the description initializes
        /// the panel with the given command-line configuration string.
        /// </summary>
        public static GPluginDefinition PlaceGPlugin(CompositionHost host, Project project, string uniqueName, string configuration)
        {
            var provider = host.GetSharedExportedValue<IPanelPluginProvider>();
            // .Result blocks synchronously on the asynchronous query.
            PanelPluginDescription description = provider.QueryPluginInformationAsync().Result.Single(d => d.UniqueName == uniqueName);
            Envoy envoy = project.CreateDefinition(provider.ModelDefinitionType, provider.ModelDefinitionType, uniqueName);
            envoy.ReferenceDefinition.SetPanelPresentation(description.SupportedPresentations.HasFlag(PanelPresentation.Full) ? PanelPresentation.Full : PanelPresentation.Compact);
            description.InitializeNewPanel(new PanelInitializationInfo(envoy.ReferenceDefinition, configuration));
            return (GPluginDefinition)envoy.ReferenceDefinition;
        }

        /// <summary>
        /// The discovered plug-in's display name names the definition, and its unique name becomes
        /// the only startup content, shown with Main presentation.
        /// </summary>
        public static LvDllDefinition PlaceLvDll(CompositionHost host, Project project, string uniqueName)
        {
            // Single fails if the host exports no IDiscoverHostedContent, or more than one.
            var content = host.GetSharedExportedValues<HostedContent.IDiscoverHostedContent>().Single();
            HostedContent.IHostedPluginInformation plugin = content.QueryPluginInformation().Single(p => p.UniqueName == uniqueName);
            Envoy envoy = project.CreateDefinition((BindingKeyword)content.DefinitionType, (BindingKeyword)content.ModelDefinitionType, plugin.DisplayName);
            var information = (HostedContent.IHostedContentInformation)envoy.ReferenceDefinition;
            information.StartupContent = new[] { plugin.UniqueName };
            information.PanelPresentation = HostedContent.PanelPresentation.Main;
            return (LvDllDefinition)envoy.ReferenceDefinition;
        }
    }

    /// <summary>
    /// What the VI host interop stand-in offers in place of a hosted VI.
    /// </summary>
    internal static class VIHostStandIn
    {
        /// <summary>
        /// All four entry points bind to this library by file name.
        /// </summary>
        private const string InteropDll = "NationalInstruments.VIHost.Interop.dll";

        /// <summary>
        /// Associates a host id with three event references, in the order shutdown,
        /// stop-all-outputs, project-saved. The session tests pass 0 for references they do not
        /// use.
        /// </summary>
        [DllImport(InteropDll)]
        public static extern void StandInRegisterEvents(ulong hostId, uint shutdownRef, uint stopAllOutputsRef, uint projectSavedRef);

        [DllImport(InteropDll)]
        public static extern void StandInDestroyEvents(ulong hostId);

        /// <summary>
        /// Returns how many times the event with this reference has been posted. The session tests
        /// compare it against 0 and 1.
        /// </summary>
        [DllImport(InteropDll)]
        public static extern int StandInPostedCount(uint eventRef);

        /// <summary>
        /// Completes the posted events and returns how many it completed. The save test expects 2
        /// here.
        /// </summary>
        [DllImport(InteropDll)]
        public static extern int StandInCompletePostedEvents();
    }
}
