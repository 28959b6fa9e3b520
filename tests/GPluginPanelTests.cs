/*
 * Exercises GPlugin panel definitions end to end. Each test writes a metadata file into a
 * PluginsFolder, composes a host and places a panel through HostSteps.PlaceGPlugin with a
 * command-line configuration string. The tests check how that string splits into edit-time and
 * run-time parts, and how the sequencer's operations read the run-time part. They also check what
 * a definition reports when its unique name matches no metadata, and that saving and reloading a
 * project keeps the settings of both GPlugin and LV DLL panels.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.InstrumentFramework.TestStandIntegration;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using Xunit;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Tests
{
    public class GPluginPanelTests
    {
        [Fact]
        public void PlacedPanelTakesItsCommandLineConfigurationAndTheSequencerReadsItWhenAsked()
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    // The configuration string has the keys edit-time-configuration and
                    // run-time-configuration, each followed by a JSON object that is kept as text,
                    // so {"a":1} and {"b":2} arrive unchanged.
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, project, "Scope", "{edit-time-configuration: {\"a\":1}, run-time-configuration: {\"b\":2}}");
                    // Opening the document supplies the IPanelPluginDocument and the
                    // TestStandIntegration operations checked below.
                    var document = project.OpenDocument(definition.ReferencingEnvoy);

                    Assert.Equal("Scope", definition.UniqueName);
                    Assert.Equal("{\"a\":1}", definition.EditTimeConfiguration);
                    Assert.Equal("{\"b\":2}", definition.RunTimeConfiguration);
                    Assert.True(definition.IsValid);
                    // Placing and opening alone do not start the panel, so IsRunning is false.
                    Assert.False(((IPanelPluginDocument)document).IsRunning);

                    // The operations are fetched before the change, so the later assertion shows
                    // they read the definition at call time.
                    ITestStandIntegrationOperations operations = ((ITestStandIntegrationOperationsProvider)document).TestStandIntegrationOperations;
                    // The new run-time value is applied through a committed user transaction
                    // before the operations read it.
                    using (var transaction = definition.TransactionManager.BeginTransaction("change", TransactionPurpose.User))
                    {
                        definition.RunTimeConfiguration = "{\"b\":3}";
                        transaction.Commit();
                    }

                    // DisplayName comes from the metadata's DisplayName, which
                    // PluginsFolder.Plugin builds as the unique name plus " Panel".
                    Assert.Equal("Scope Panel", operations.DisplayName);
                    Assert.Equal("{\"b\":3}", operations.CreateRuntimeConfiguration());
                }
            }
        }

        /// <summary>
        /// Each row gives only one key, and the other part keeps the "before" set at placement. For
        /// example, the first row changes run-time to {"b":2} and leaves edit-time as "before".
        /// </summary>
        [Theory]
        [InlineData("{run-time-configuration: {\"b\":2}}", "before", "{\"b\":2}")]
        [InlineData("{edit-time-configuration: {\"a\":1}}", "{\"a\":1}", "before")]
        public void ConfigurationWithOnePartLeavesTheOtherAsItWas(string configuration, string editTime, string runTime)
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                using (var host = folder.CreateHost())
                {
                    // A bare word such as before is accepted as configuration text, not only JSON.
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, new Project(host), "Scope", "{edit-time-configuration: before, run-time-configuration: before}");

                    // Applied directly on the definition, with no document or transaction
                    // involved.
                    definition.ApplyCommandLineConfiguration(configuration);

                    Assert.Equal(editTime, definition.EditTimeConfiguration);
                    Assert.Equal(runTime, definition.RunTimeConfiguration);
                }
            }
        }

        [Fact]
        public void UniqueNameNoFileDefinesGivesTheNotFoundName()
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                using (var host = folder.CreateHost())
                {
                    // An empty configuration string is accepted at placement.
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, new Project(host), "Scope", string.Empty);
                    // Renaming to a unique name that no metadata defines makes the definition
                    // invalid. Its display name becomes the not-found message formatted with that
                    // name.
                    definition.UniqueName = "Gone";

                    Assert.False(definition.IsValid);
                    Assert.Equal(string.Format(Strings.PluginNotFoundErrorFormat, "Gone"), definition.DisplayName);
                }
            }
        }

        [Fact]
        public async Task ProjectFileKeepsTheSettingsOfBothKindsOfPanel()
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                // Built with no PLUGIN list. This test relies on the library then offering Meter,
                // whose VI is Meter.vi.
                folder.BuildLvPlugin("Panels.dll");
                string projectPath = folder.File("saved.project");
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    HostSteps.PlaceGPlugin(host, project, "Scope", "{edit-time-configuration: e, run-time-configuration: r}");
                    LvDllDefinition lvDll = HostSteps.PlaceLvDll(host, project, "Meter");
                    lvDll.RunTimeConfiguration = "lv run";
                    // The save runs inside the first host, which is disposed before the reload, so
                    // the second host starts from the saved file alone.
                    await project.SaveAsync(projectPath);
                }

                using (var host = folder.CreateHost())
                {
                    // A new host over the same folder rediscovers both the metadata and Panels.dll
                    // before Load reads the project file.
                    Project project = Project.Load(host, projectPath);

                    var gPlugin = project.Envoys.Select(e => e.ReferenceDefinition).OfType<GPluginDefinition>().Single();
                    Assert.Equal(new[] { "Scope", "e", "r" }, new[] { gPlugin.UniqueName, gPlugin.EditTimeConfiguration, gPlugin.RunTimeConfiguration });
                    var lvDll = project.Envoys.Select(e => e.ReferenceDefinition).OfType<LvDllDefinition>().Single();
                    // The DLL path comes back absolute and ViToRun is the plug-in's VI. The
                    // edit-time configuration, which this test never set, loads as an empty
                    // string.
                    Assert.Equal(new[] { "Meter", folder.File("Panels.dll"), "Meter.vi", string.Empty, "lv run" }, new[] { lvDll.DisplayName, lvDll.DllFileName, lvDll.ViToRun, lvDll.EditTimeConfiguration, lvDll.RunTimeConfiguration });
                }
            }
        }
    }
}
