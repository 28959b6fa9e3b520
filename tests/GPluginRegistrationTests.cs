using System.IO;
using System.Linq;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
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
                folder.WriteMetadata("scope.gplugindata", PluginsFolder.Plugin("Scope", extra: "ProjectPath=\"Scope.lvproj\" DebuggingEnabled=\"true\""));

                using (var host = folder.CreateHost())
                {
                    Assert.True(host.GetSharedExportedValue<GPluginProvider>().TryGetGPluginDataFromUniqueName("Scope", out var pluginData));
                    Assert.Equal("Scope Panel", pluginData.DisplayName);
                    Assert.Equal(SupportedPanelSizes.LargeAndSmall, pluginData.SupportedPanelSizes);
                    Assert.True(pluginData.DebuggingEnabled);
                    Assert.True(pluginData.ReentrantExecutionEnabled);
                    Assert.Equal(Path.Combine(folder.Path, "vis/Scope.vi"), pluginData.VIPath);
                    Assert.Equal(Path.Combine(folder.Path, "Scope.lvproj"), pluginData.ProjectPath);
                }
            }
        }
    }
}
