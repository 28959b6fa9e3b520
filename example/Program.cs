// The start: does the host's part with the stand-in host of stubs/, and runs one command of the
// plug-in on a user's plug-ins folder and project files. Everything printed after a label comes
// from the plug-in's own code.
using System;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.LvDllDocument.Internal;
using NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel;
using NationalInstruments.InstrumentFramework.TestStandIntegration;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel.Envoys;
using HostedContent = NationalInstruments.InstrumentFramework.HostedContent;
using Plugins = NationalInstruments.InstrumentFramework.Plugins;

internal static class Program
{
    private const string Usage = @"usage: LvDllDocument.Example <plug-ins folder> <command>
  list                                                     the palette, discovered content, toasts and their click actions
  new <unique name> <command-line configuration> <project> place a g-plug-in panel and save the project file
  lvdll <discovered name> <project>                        open an LV plug-in DLL panel and save the project file
  open <project>                                           open a saved project file";

    /// <summary>
    /// Exit codes: 2 when the arguments do not fit the usage text, 1 when New or OpenLvDll find
    /// nothing under the given name, and 0 otherwise.
    /// </summary>
    private static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        // The folder argument is made absolute before the host gets it. Disposing the host at the
        // end of the using block disposes its container after whichever command ran.
        using (var host = new CompositionHost(System.IO.Path.GetFullPath(args[0]), typeof(GPluginDefinition).Assembly))
        {
            // Each case demands an exact argument count through its when guard. For example, "new"
            // with only four arguments skips its case, falls to default, prints the usage and
            // returns 2.
            switch (args[1])
            {
                case "list" when args.Length == 2:
                    List(host);
                    return 0;
                case "new" when args.Length == 5:
                    return New(host, args[2], args[3], args[4]);
                case "lvdll" when args.Length == 4:
                    return OpenLvDll(host, args[2], args[3]);
                case "open" when args.Length == 3:
                    // Every envoy the loaded project holds is opened as a document and printed, in
                    // the order Envoys yields them.
                    Project project = Project.Load(host, args[2]);
                    foreach (Envoy envoy in project.Envoys)
                    {
                        Print(project.OpenDocument(envoy));
                    }

                    return 0;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
    }

    /// <summary>
    /// Prints the palette entries of the shared IPanelPluginProvider, then the plug-ins found by
    /// every export of each of the two discovery interfaces, then clicks each toast category once.
    /// Each query is asynchronous and is blocked on through Result.
    /// </summary>
    private static void List(CompositionHost host)
    {
        var provider = host.GetSharedExportedValue<IPanelPluginProvider>();
        Console.WriteLine("Palette (" + provider.PluginType + "):");
        foreach (PanelPluginDescription description in provider.QueryPluginInformationAsync().Result)
        {
            Console.WriteLine($"  {description.UniqueName}: \"{description.DisplayName}\", group {description.GroupName}, panel type {description.PanelType}, presentations {description.SupportedPresentations}");
        }

        foreach (Plugins.IDiscoverHostedContent content in host.GetSharedExportedValues<Plugins.IDiscoverHostedContent>())
        {
            Console.WriteLine("Discovered " + content.PluginType + ":");
            foreach (Plugins.IPanelPluginInformation plugin in content.QueryPluginInformationAsync().Result)
            {
                Console.WriteLine($"  {plugin.UniqueName}: \"{plugin.DisplayName}\", group {plugin.GroupName}, panel type {plugin.PanelType}, presentations {plugin.SupportedPresentations}");
            }
        }

        foreach (HostedContent.IDiscoverHostedContent content in host.GetSharedExportedValues<HostedContent.IDiscoverHostedContent>())
        {
            Console.WriteLine("Discovered LV plug-in DLL content:");
            foreach (HostedContent.IHostedPluginInformation plugin in content.QueryPluginInformation())
            {
                Console.WriteLine($"  {plugin.UniqueName}: \"{plugin.DisplayName}\", presentations {string.Join(" ", plugin.SupportedPresentations)}");
            }
        }

        var toastManager = host.GetSharedExportedValue<ToastNotificationManager>();
        // Distinct collapses toasts of the same category into one click. ToArray takes the
        // categories out first, so the loop does not enumerate Toasts while Click runs.
        foreach (ToastNotificationCategory category in toastManager.Toasts.Select(t => t.Category).Distinct().ToArray())
        {
            Console.WriteLine("Clicking the toasts \"" + category.MultipleToastsLabel + "\":");
            toastManager.Click(category);
        }
    }

    /// <summary>
    /// Looks up the palette entry by exact, case-sensitive unique name. It creates a definition for
    /// it, lets the entry initialize the panel with the command-line configuration string, prints
    /// the opened document and saves the project to an absolute path.
    /// </summary>
    private static int New(CompositionHost host, string uniqueName, string configuration, string projectPath)
    {
        var provider = host.GetSharedExportedValue<IPanelPluginProvider>();
        PanelPluginDescription description = provider.QueryPluginInformationAsync().Result.FirstOrDefault(d => d.UniqueName == uniqueName);
        if (description == null)
        {
            Console.Error.WriteLine("No plug-in on the palette has the unique name " + uniqueName);
            return 1;
        }

        var project = new Project(host);
        // The provider's model definition type is passed for both type arguments. The entry's
        // display name becomes the envoy's name.
        Envoy envoy = project.CreateDefinition(provider.ModelDefinitionType, provider.ModelDefinitionType, description.DisplayName);
        // Full is chosen whenever the flags include it. For example, presentations Full and
        // Compact give Full, while Compact alone gives Compact.
        envoy.ReferenceDefinition.SetPanelPresentation(description.SupportedPresentations.HasFlag(Plugins.PanelPresentation.Full) ? Plugins.PanelPresentation.Full : Plugins.PanelPresentation.Compact);
        description.InitializeNewPanel(new PanelInitializationInfo(envoy.ReferenceDefinition, configuration));
        Print(project.OpenDocument(envoy));
        project.SaveAsync(System.IO.Path.GetFullPath(projectPath)).Wait();
        Console.WriteLine("Saved " + projectPath);
        return 0;
    }

    /// <summary>
    /// Searches the discovery exports in the order the container returns them. The first plug-in
    /// whose unique or display name equals the argument wins, and no later export is asked.
    /// </summary>
    private static int OpenLvDll(CompositionHost host, string name, string projectPath)
    {
        foreach (HostedContent.IDiscoverHostedContent content in host.GetSharedExportedValues<HostedContent.IDiscoverHostedContent>())
        {
            HostedContent.IHostedPluginInformation plugin = content.QueryPluginInformation().FirstOrDefault(p => p.UniqueName == name || p.DisplayName == name);
            if (plugin != null)
            {
                var project = new Project(host);
                // The content's type objects are cast to BindingKeyword to serve as the definition
                // and model types of the new envoy.
                Envoy envoy = project.CreateDefinition((BindingKeyword)content.DefinitionType, (BindingKeyword)content.ModelDefinitionType, plugin.DisplayName);
                var information = (HostedContent.IHostedContentInformation)envoy.ReferenceDefinition;
                // The startup content is always the unique name, even when the match was on the
                // display name.
                information.StartupContent = new[] { plugin.UniqueName };
                // Takes the first presentation the plug-in lists; First throws when the list is
                // empty.
                information.PanelPresentation = plugin.SupportedPresentations.First();
                Print(project.OpenDocument(envoy));
                project.SaveAsync(System.IO.Path.GetFullPath(projectPath)).Wait();
                Console.WriteLine("Saved " + projectPath);
                return 0;
            }
        }

        Console.Error.WriteLine("No LV plug-in DLL content is named " + name);
        return 1;
    }

    /// <summary>
    /// Prints the fields that belong to the document's definition type; any other definition gets
    /// only the header and the test sequencer line. When LV plug-in support is not a
    /// LabviewPluginSupport, it is read as the null support and its stored failure message is
    /// printed.
    /// </summary>
    private static void Print(Document document)
    {
        Console.WriteLine("Panel " + document.Envoy.Name.Last + ":");
        if (document.Definition is GPluginDefinition gPlugin)
        {
            Console.WriteLine("  unique name: " + gPlugin.UniqueName);
            Console.WriteLine("  display name: " + gPlugin.DisplayName);
            Console.WriteLine("  valid: " + gPlugin.IsValid);
            Console.WriteLine("  edit-time configuration: " + gPlugin.EditTimeConfiguration);
            Console.WriteLine("  run-time configuration: " + gPlugin.RunTimeConfiguration);
        }
        else if (document.Definition is LvDllDefinition lvDll)
        {
            Console.WriteLine("  display name: " + lvDll.DisplayName);
            Console.WriteLine("  DLL file: " + lvDll.DllFileName);
            Console.WriteLine("  VI: " + lvDll.ViToRun);
            Console.WriteLine("  edit-time configuration: " + lvDll.EditTimeConfiguration);
            Console.WriteLine("  run-time configuration: " + lvDll.RunTimeConfiguration);
            if (lvDll.PluginSupport is LabviewPluginSupport support)
            {
                Console.WriteLine($"  plug-in support: version {support.PluginVersion}, minimum supported version {support.PluginMinimumSupportedVersion}");
            }
            else
            {
                Console.WriteLine("  plug-in support failed: " + ((NullLabviewPluginSupport)lvDll.PluginSupport).Message);
            }
        }

        // Precondition: every document printed here implements
        // ITestStandIntegrationOperationsProvider, or the cast throws.
        ITestStandIntegrationOperations operations = ((ITestStandIntegrationOperationsProvider)document).TestStandIntegrationOperations;
        Console.WriteLine($"  test sequencer: instance {operations.InstanceName}, display {operations.DisplayName}, type {operations.TypeName}, run-time configuration {operations.CreateRuntimeConfiguration()}");
    }
}
