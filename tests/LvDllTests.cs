/*
 * Covers LV plug-in DLL content, using native libraries built into a PluginsFolder. Discovery goes
 * through the host's IDiscoverHostedContent. Version checks call LabviewAssemblySupport directly
 * on a built library. Opening a definition loads its DLL into a LabviewPluginSupport. The
 * lifecycle test launches the VI through the DLL's entry point and closes the document, then
 * checks that the configuration reference and library handle are released.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.LvDllDocument.Internal;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.InstrumentFramework.TestStandIntegration;
using NationalInstruments.SourceModel.Envoys;
using Xunit;
using HostedContent = NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Tests
{
    public class LvDllTests
    {
        /// <summary>
        /// Signature of a function the built library exports for counting fired events, declared
        /// Cdecl with ANSI strings to match a C export.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private delegate int EventFiredCount(string eventName);

        [Fact]
        public void DiscoveryListsValidDllsReportsInvalidAndDuplicateOnesAndSkipsAnUnchangedFolder()
        {
            using (var folder = new PluginsFolder())
            {
                folder.BuildLvPlugin("Panels.dll");
                folder.BuildLvPlugin("More.dll", "PLUGIN(\"Gauge\", \"Gauge.vi\", 2) PLUGIN(\"Scope\", \"Other.vi\", 1)");
                folder.BuildLvPlugin("Old.dll", "PLUGIN(\"Ancient\", \"Ancient.vi\", 1)", version: "0.9.0.0");
                File.WriteAllText(folder.File("notes.dll"), "not a DLL");

                using (var host = folder.CreateHost())
                {
                    int shownBefore = NIMessageBox.Shown.Count;
                    var content = host.GetSharedExportedValues<HostedContent.IDiscoverHostedContent>().Single();

                    var plugins = content.QueryPluginInformation().ToList();

                    // Three names remain: Meter and Scope from Panels.dll, plus Gauge. Ancient is
                    // dropped, and the second Scope is reported as a duplicate.
                    Assert.Equal(new[] { "Gauge", "Meter", "Scope" }, plugins.Select(p => p.UniqueName).OrderBy(n => n));
                    Assert.Equal(new[] { HostedContent.PanelPresentation.Thumbnail }, plugins.Single(p => p.UniqueName == "Gauge").SupportedPresentations.ToArray());
                    var shown = NIMessageBox.Shown.Skip(shownBefore).ToList();
                    Assert.Contains(shown, box => box.MessageBoxText == string.Format(Strings.InvalidAssemblyMessageFormat, "notes.dll"));
                    Assert.Contains(shown, box => box.MessageBoxText == string.Format(Strings.DuplicatedPluginErrorMessage, "Scope"));
                    // Exactly two boxes appear, for the invalid file and the duplicate; Old.dll
                    // adds no box.
                    Assert.Equal(2, shown.Count);

                    // A second query on the unchanged folder returns the same three plug-ins and
                    // shows no further boxes.
                    Assert.Equal(3, content.QueryPluginInformation().Count());
                    Assert.Equal(shownBefore + 2, NIMessageBox.Shown.Count);
                }
            }
        }

        /// <summary>
        /// The rows cover a plug-in version below the minimum, a plug-in that requires a newer
        /// application, and unparsable version text. In the last row, first carries the version and
        /// minimum joined by a newline.
        /// </summary>
        [Theory]
        [InlineData("0.9.0.0", "1.0.0.0", "PluginVersionIsTooOldErrorFormat", "0.9.0.0", "1.0.0.0")]
        [InlineData("1.0.0.0", "2.0.0.0", "ApplicationSupportVersionIsTooOldErrorFormat", null, null)]
        [InlineData("one", "1.0.0.0", "VersionInformationNotAvailableErrorFormat", "one\n1.0.0.0", null)]
        public void VersionsThatDoNotFitGiveTheirMessages(string version, string minimumSupportedVersion, string format, string first, string second)
        {
            using (var folder = new PluginsFolder())
            {
                string path = folder.BuildLvPlugin("Panels.dll", version: version, minimumSupportedVersion: minimumSupportedVersion);

                // The handle is freed right after the call, whatever the result, so the library
                // does not stay loaded.
                var result = LabviewAssemblySupport.Instance.TryGetAssemblyInformation(path, out IntPtr handle, out _, out _);
                LvPluginMethods.FreeLibrary(handle);

                // The format is looked up by resource name. The DLL's file name, not its full
                // path, fills the first placeholder.
                Assert.Equal(string.Format(Strings.ResourceManager.GetString(format), "Panels.dll", first, second), result.ErrorMessage);
            }
        }

        [Fact]
        public void OpeningDiscoveredContentLoadsItsDllOrKeepsWhyItCannot()
        {
            using (var folder = new PluginsFolder())
            {
                folder.BuildLvPlugin("Panels.dll");
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    LvDllDefinition scope = HostSteps.PlaceLvDll(host, project, "Scope");
                    LvDllDefinition meter = HostSteps.PlaceLvDll(host, project, "Meter");

                    // Opening the Scope definition creates an LvDllDocument and loads its DLL; the
                    // Meter definition stays unopened.
                    var document = project.OpenDocument(scope.ReferencingEnvoy);

                    Assert.IsType<LvDllDocument>(document);
                    Assert.Equal(new[] { "Scope", folder.File("Panels.dll"), "Scope.vi" }, new[] { scope.DisplayName, scope.DllFileName, scope.ViToRun });
                    var support = Assert.IsType<LabviewPluginSupport>(scope.PluginSupport);
                    Assert.Equal(new Version(1, 0, 0, 0), support.PluginVersion);
                    // Closing with the uninitialized reference releases the support without any
                    // configuration data.
                    support.Close(LabviewPluginSupport.UninitializedDataValueReference);

                    // The DLL is deleted before Meter's PluginSupport is first read, so that load
                    // fails. It leaves a NullLabviewPluginSupport whose message names the missing
                    // file.
                    File.Delete(folder.File("Panels.dll"));
                    var failed = Assert.IsType<NullLabviewPluginSupport>(meter.PluginSupport);
                    Assert.Equal(string.Format(Strings.InvalidPathMessageFormat, "Panels.dll"), failed.Message);
                }
            }
        }

        [Fact]
        public void RunningPanelStopsOutputsPollsItsConfigurationAndClosesWithTheDocument()
        {
            using (var folder = new PluginsFolder())
            {
                folder.BuildLvPlugin("Panels.dll");
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    LvDllDefinition definition = HostSteps.PlaceLvDll(host, project, "Scope");
                    var document = (LvDllDocument)project.OpenDocument(definition.ReferencingEnvoy);
                    var support = (LabviewPluginSupport)definition.PluginSupport;

                    // TryLaunch shows WPF message boxes, which do not load here, so the VI is launched
                    // through the entry point it calls; the rest is what StartApplication does next.
                    Assert.True(LvPluginMethods.TryGetLaunchDelegateFromHandle(support.AssemblyHandle, out var launch));
                    // LargePanelBit selects the large panel, and "edit" and "run" are the starting
                    // configurations. The first out value is the configuration reference, which is
                    // stored on the definition before Initialize and Start.
                    launch("Scope.vi", LvPluginInformation.LargePanelBit, "edit", "run", out ulong configuration, out _, out _, out _, new StringBuilder(1024), 1024);
                    definition.ConfigurationDataValueReference = configuration;
                    support.Initialize();
                    support.Start();

                    document.StopAllOutputs();
                    // StandInEventFiredCount is looked up by name in the loaded library and
                    // wrapped with the delegate above.
                    var firedCount = Marshal.GetDelegateForFunctionPointer<EventFiredCount>(LvPluginMethods.GetProcAddress(support.AssemblyHandle, "StandInEventFiredCount"));
                    Assert.Equal(1, firedCount("StopAllOutputs"));

                    // Polls up to 50 times at 100 ms, about five seconds, until the running
                    // panel's run-time configuration reaches the definition.
                    for (int i = 0; i < 50 && definition.RunTimeConfiguration != "run"; i++)
                    {
                        Thread.Sleep(100);
                    }

                    Assert.Equal("edit", definition.EditTimeConfiguration);
                    Assert.Equal("run", document.TestStandIntegrationOperations.CreateRuntimeConfiguration());

                    document.Close();

                    // Closing the document resets the configuration reference to 0 and frees the
                    // library, leaving its handle zero.
                    Assert.Equal(0UL, definition.ConfigurationDataValueReference);
                    Assert.Equal(IntPtr.Zero, support.AssemblyHandle);
                }
            }
        }
    }
}
