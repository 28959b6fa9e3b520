/*
 * Checks how GPlugin metadata files become registrations. Composing a host reads the .gplugindata
 * files in the folder and makes their relative paths absolute under that folder. A file that
 * cannot be loaded yields no exports but leaves a stored error message. Duplicate unique names
 * keep the first definition and raise one toast, and several load errors gather into one numbered
 * message box. The last test reads the plug-ins through IDiscoverHostedContent, where repeats of
 * one unique name collapse into a single entry.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.Shell;
using Xunit;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Tests
{
    public class GPluginRegistrationTests
    {
        [Fact]
        public void MetadataFileRegistersItsPluginsWithAbsolutePaths()
        {
            using (var folder = new PluginsFolder())
            {
                // ProjectPath and DebuggingEnabled go in through the extra attribute text.
                // ReentrantExecutionEnabled is never written, yet it is asserted true, so true is
                // what the code reports when the attribute is absent.
                folder.WriteMetadata("scope.gplugindata", PluginsFolder.Plugin("Scope", extra: "ProjectPath=\"Scope.lvproj\" DebuggingEnabled=\"true\""));

                using (var host = folder.CreateHost())
                {
                    Assert.True(host.GetSharedExportedValue<GPluginProvider>().TryGetGPluginDataFromUniqueName("Scope", out var pluginData));
                    Assert.Equal("Scope Panel", pluginData.DisplayName);
                    Assert.Equal(SupportedPanelSizes.LargeAndSmall, pluginData.SupportedPanelSizes);
                    Assert.True(pluginData.DebuggingEnabled);
                    Assert.True(pluginData.ReentrantExecutionEnabled);
                    // Both paths are combined with the folder, so a relative VIPath such as
                    // vis/Scope.vi resolves against the metadata file's directory.
                    Assert.Equal(Path.Combine(folder.Path, "vis/Scope.vi"), pluginData.VIPath);
                    Assert.Equal(Path.Combine(folder.Path, "Scope.lvproj"), pluginData.ProjectPath);
                }
            }
        }

        [Theory]
        [InlineData("<GPluginMetadata xmlns=\"http://www.ni.com/InstrumentStudio/GPluginMetadata\">\n<Plugins><PluginData UniqueName=\"Bad\" DisplayName=\"Bad\" SupportedPanelSizes=\"Huge\" VIPath=\"a.vi\" ApplicationContext=\"Global\"/></Plugins></GPluginMetadata>", "at line 2, column")]
        [InlineData(null, "Could not find")]
        public void FileThatCannotBeLoadedGivesItsMessageAndExportsNothing(string content, string expectedMessage)
        {
            using (var folder = new PluginsFolder())
            using (var host = folder.CreateHost())
            {
                string path = folder.File("bad.gplugindata");
                if (content != null)
                {
                    File.WriteAllText(path, content);
                }

                // UpdateMetadata is called directly on a new manager rather than through
                // discovery, with the host passed for both of its last two arguments.
                var exports = new GPluginCompositionManager().UpdateMetadata(path, host, host);

                Assert.Empty(exports);
                // GetAllFileLoadErrorMessages is static, so messages from earlier tests remain in
                // it. Matching the path followed directly by "Error details" picks out this file's
                // message.
                string error = GPluginCompositionManager.GetAllFileLoadErrorMessages().Single(message => message.Contains(path + "Error details"));
                Assert.Contains(expectedMessage, error);
            }
        }

        [Fact]
        public async Task DuplicateUniqueNameKeepsTheFirstAndRaisesOneToastWhoseClickListsIt()
        {
            using (var folder = new PluginsFolder())
            {
                // Scope appears in both files, sized Large in a.gplugindata and Small in
                // b.gplugindata. Meter appears only in the first file.
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope", sizes: "Large"), PluginsFolder.Plugin("Meter", sizes: "Small"));
                folder.WriteMetadata("b.gplugindata", PluginsFolder.Plugin("Scope", sizes: "Small"));

                using (var host = folder.CreateHost())
                {
                    var palette = (await host.GetSharedExportedValue<GPluginProvider>().QueryPluginInformationAsync()).ToList();
                    // The palette holds each name once. Scope keeps the Large size from
                    // a.gplugindata, the first file.
                    Assert.Equal(new[] { "Scope", "Meter" }, palette.Select(d => d.UniqueName));
                    Assert.Equal(PanelPresentation.Large, palette[0].SupportedPresentations);

                    // Toasts are filtered by category label, so toasts of other kinds in the
                    // manager are not counted.
                    var toasts = host.GetSharedExportedValue<ToastNotificationManager>().Toasts.Where(t => t.Category.MultipleToastsLabel == Strings.DuplicatedPluginErrorTitle).ToList();
                    Assert.Single(toasts);
                    host.GetSharedExportedValue<ToastNotificationManager>().Click(toasts[0].Category);
                    // The message lists each duplicate as " - name" plus a newline, so one
                    // duplicate gives " - Scope" followed by a line break.
                    Assert.Equal(string.Format(Strings.DuplicatedPluginErrorMessage, " - Scope" + System.Environment.NewLine), NIMessageBox.Shown.Last().MessageBoxText);
                }
            }
        }

        [Fact]
        public void SeveralLoadErrorsShowNumberedInOneMessageBox()
        {
            using (var folder = new PluginsFolder())
            {
                // Neither file yields a plug-in: one is not XML at all, and the other has an empty
                // root with no Plugins element.
                File.WriteAllText(folder.File("one.gplugindata"), "not xml");
                File.WriteAllText(folder.File("two.gplugindata"), "<GPluginMetadata/>");

                using (var host = folder.CreateHost())
                {
                    // Requesting the provider runs discovery, which records the load errors
                    // counted next.
                    host.GetSharedExportedValue<GPluginProvider>();
                    // The count comes from the static list, which may hold errors from earlier
                    // tests too. That is why the title and headers are built from it rather than
                    // from a fixed 2.
                    int errorCount = GPluginCompositionManager.GetAllFileLoadErrorMessages().Count;
                    var manager = host.GetSharedExportedValue<ToastNotificationManager>();
                    // The toast title carries the error count; for example, 2 errors give
                    // ErrorsLoadingPluginsTitle formatted with 2.
                    var category = manager.Toasts.Select(t => t.Category).First(c => c.MultipleToastsLabel == string.Format(Strings.ErrorsLoadingPluginsTitle, errorCount));

                    manager.Click(category);

                    string message = NIMessageBox.Shown.Last().MessageBoxText;
                    // Headers number the errors from 1 to errorCount, so the first and last
                    // headers bound the numbered run.
                    Assert.Contains(string.Format(Strings.ErrorsLoadingPluginsNumberedHeader, 1, errorCount), message);
                    Assert.Contains(string.Format(Strings.ErrorsLoadingPluginsNumberedHeader, errorCount, errorCount), message);
                    Assert.Contains(folder.File("one.gplugindata"), message);
                    Assert.Contains(folder.File("two.gplugindata"), message);
                }
            }
        }

        [Fact]
        public async Task DiscoveredContentListsEachUniqueNameOnceWithItsPresentations()
        {
            using (var folder = new PluginsFolder())
            {
                // Both elements are in one file: Scope with LargeAndSmall, then Scope again with
                // Small.
                folder.WriteMetadata("a.gplugindata", PluginsFolder.Plugin("Scope"), PluginsFolder.Plugin("Scope", sizes: "Small"));

                using (var host = folder.CreateHost())
                {
                    // NIMessageBox.Shown accumulates across the run, so only boxes after this
                    // count belong to this test.
                    int shownBefore = NIMessageBox.Shown.Count;
                    var content = host.GetSharedExportedValues<IDiscoverHostedContent>().Single();

                    var plugin = (await content.QueryPluginInformationAsync()).Single();
                    Assert.Equal("Scope", plugin.UniqueName);
                    // The first entry's LargeAndSmall maps to Full plus Compact, and the duplicate
                    // adds no second entry.
                    Assert.Equal(PanelPresentation.Full | PanelPresentation.Compact, plugin.SupportedPresentations);
                    Assert.Equal(GPluginDefinition.ModelDefinitionTypeKeyword, (BindingKeyword)content.ModelDefinitionType);
                    // On this path the duplicate is reported in a message box whose caption is the
                    // duplicated-plugin title.
                    Assert.Contains(NIMessageBox.Shown.Skip(shownBefore), box => box.Caption == Strings.DuplicatedPluginErrorTitle && box.MessageBoxText.Contains("Scope"));
                }
            }
        }
    }
}
