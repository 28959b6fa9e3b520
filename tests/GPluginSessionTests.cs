/*
 * Follows a GPlugin panel while a VI hosts it. GPluginSessionManager finds sessions both by
 * numeric host id and by definition: CreateSession ties an id to a definition, and CloseSession
 * removes it. The session and GPluginViewModel write configuration and running state back into the
 * definition and document. Events registered through VIHostStandIn under the same id show what
 * stop-all-outputs, project save and project close post, and whether save and close wait for the
 * VI. The last test checks the HostVIOptions a view model builds for each application context.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.LvDllDocument.Design;
using NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.SourceModel.Envoys;
using Xunit;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Tests
{
    public class GPluginSessionTests
    {
        [Fact]
        public void ConfigurationAndRunningStateFlowFromTheVIAndTheViewModelToTheDefinition()
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    // An empty configuration leaves both parts at their placement values before
                    // the session writes them.
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, project, "Scope", string.Empty);
                    var document = project.OpenDocument(definition.ReferencingEnvoy);
                    var changes = new List<string>();
                    ((INotifyPropertyChanged)document).PropertyChanged += (sender, e) => changes.Add(e.PropertyName);

                    // 101 is the host id. After this the session can be looked up by definition as
                    // well as by that id.
                    GPluginSessionManager.CreateSession(101, definition);
                    Assert.True(GPluginSessionManager.TryLookupSession(definition, out var session));
                    session.SetEditTimeConfiguration("vi edit");
                    session.SetRunTimeConfiguration("vi run");
                    // Only the running-state change notifies on the document. The two
                    // configuration writes land in the definition without a document property
                    // change, as the single "IsRunning" in changes shows.
                    session.UpdateRunningStatus(true);

                    Assert.Equal(new[] { "vi edit", "vi run", "vi run" }, new[] { definition.EditTimeConfiguration, definition.RunTimeConfiguration, session.GetRunTimeConfiguration() });
                    Assert.True(((IPanelPluginDocument)document).IsRunning);
                    Assert.Equal(new[] { "IsRunning" }, changes);

                    // The view model is bound to the same document, so its setters reach the
                    // definition the session wrote.
                    var viewModel = new GPluginViewModel { Document = document };
                    viewModel.RunTimeConfiguration = "view run";
                    // Setting IsRunning through the view model raises IsRunning on the document a
                    // second time.
                    viewModel.IsRunning = false;

                    Assert.Equal("view run", definition.RunTimeConfiguration);
                    Assert.False(((IPanelPluginDocument)document).IsRunning);
                    Assert.Equal(new[] { "IsRunning", "IsRunning" }, changes);

                    // An already completed task gives the close nothing to wait for. Afterwards,
                    // lookup by id fails.
                    GPluginSessionManager.CloseSession(101, Task.CompletedTask, 0);
                    Assert.False(GPluginSessionManager.TryLookupSession(101, out _));
                }
            }
        }

        [Fact]
        public async Task RegisteredEventsArePostedAndAProjectSaveWaitsForTheVIToCompleteItUnlessThePostFails()
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, project, "Scope", string.Empty);
                    var document = (IPanelPluginDocument)project.OpenDocument(definition.ReferencingEnvoy);
                    GPluginSessionManager.CreateSession(102, definition);

                    // No events are registered for host 102 yet, so stopping outputs posts
                    // nothing.
                    document.StopAllOutputs();
                    Assert.Equal(0, VIHostStandIn.StandInPostedCount(1022));

                    // Registers 1021 as shutdown, 1022 as stop-all-outputs and 1023 as
                    // project-saved under host 102, following the parameter order.
                    VIHostStandIn.StandInRegisterEvents(102, 1021, 1022, 1023);
                    document.StopAllOutputs();
                    // The save is started but not awaited, so it can be seen pending while its
                    // posted event is open.
                    Task save = project.SaveAsync(folder.File("saved.project"));

                    Assert.Equal(1, VIHostStandIn.StandInPostedCount(1022));
                    Assert.Equal(1, VIHostStandIn.StandInPostedCount(1023));
                    // The save stays pending until the posted events are completed. Completion
                    // covers both the stop-all-outputs and project-saved events, hence 2.
                    Assert.False(save.IsCompleted);
                    Assert.Equal(2, VIHostStandIn.StandInCompletePostedEvents());
                    // Five seconds bounds the wait. If the save finished first, WhenAny returns
                    // the save task itself rather than the delay.
                    Assert.Same(save, await Task.WhenAny(save, Task.Delay(5000)));

                    VIHostStandIn.StandInDestroyEvents(102);
                    // With the events destroyed, the project-saved post fails and the save
                    // completes without waiting for the VI.
                    save = project.SaveAsync(folder.File("saved.project"));
                    Assert.Same(save, await Task.WhenAny(save, Task.Delay(5000)));

                    GPluginSessionManager.CloseSession(102, Task.CompletedTask, 0);
                }
            }
        }

        [Fact]
        public async Task ProjectCloseWaitsForASessionThatIsClosing()
        {
            using (var folder = new PluginsFolder())
            {
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"));
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, project, "Scope", string.Empty);
                    GPluginSessionManager.CreateSession(103, definition);
                    // Only the shutdown reference 1031 is registered; the other two references are
                    // 0.
                    VIHostStandIn.StandInRegisterEvents(103, 1031, 0, 0);
                    var viClosed = new TaskCompletionSource<bool>();

                    // The VI's close is a task that stays pending until the test completes it.
                    GPluginSessionManager.CloseSession(103, viClosed.Task, 0);
                    Task close = project.CloseAsync();

                    // Closing the project posts the shutdown event once.
                    Assert.Equal(1, VIHostStandIn.StandInPostedCount(1031));
                    // Lookup by definition already fails while the session is closing, yet the
                    // project close still waits for viClosed.
                    Assert.False(GPluginSessionManager.TryLookupSession(definition, out _));
                    Assert.False(close.IsCompleted);
                    viClosed.SetResult(true);
                    Assert.Same(close, await Task.WhenAny(close, Task.Delay(5000)));
                    // Once the VI's task completes, lookup by id fails too.
                    Assert.False(GPluginSessionManager.TryLookupSession(103, out _));
                }
            }
        }

        /// <summary>
        /// Global expects no project path or context name, and Project expects the ProjectPath made
        /// absolute. Unique maps to Named, with a context name that ends in the panel's display
        /// name and no project path.
        /// </summary>
        [Theory]
        [InlineData("Global", VIApplicationContext.Global, null, "")]
        [InlineData("Project", VIApplicationContext.Project, "Scope.lvproj", "")]
        [InlineData("Unique", VIApplicationContext.Named, null, "Untitled Project - Untitled Project - Scope Panel")]
        public void HostVIOptionsFollowThePluginsApplicationContext(string context, VIApplicationContext expectedContext, string projectFile, string contextName)
        {
            using (var folder = new PluginsFolder())
            {
                // Every row writes ProjectPath, so the empty path in the Global and Unique rows
                // shows it is used only for the Project context.
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope", context: context, extra: "ProjectPath=\"Scope.lvproj\""));
                using (var host = folder.CreateHost())
                {
                    var project = new Project(host);
                    GPluginDefinition definition = HostSteps.PlaceGPlugin(host, project, "Scope", string.Empty);
                    // HostVIOptions is read from the view model once its Document is set.
                    var viewModel = new GPluginViewModel { Document = project.OpenDocument(definition.ReferencingEnvoy) };

                    HostVIOptions options = viewModel.HostVIOptions;

                    Assert.Equal(expectedContext, options.ApplicationContext);
                    Assert.Equal(folder.File("vis/Scope.vi"), options.VIPath);
                    Assert.Equal(projectFile == null ? string.Empty : folder.File(projectFile), options.ProjectPath);
                    Assert.Equal(contextName, options.ContextName);
                    // Every context expects shutdown handled externally and no additional search
                    // paths.
                    Assert.Equal(VIShutdownBehavior.HandledExternally, options.ShutdownBehavior);
                    Assert.Empty(options.AdditionalSearchPaths);
                }
            }
        }
    }
}
