// Stand-in for the host application's platform framework: the instrument framework's plug-in,
// hosted-content, test-sequencer and document helpers, in their plainest working form. Not the
// host's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using NationalInstruments.Core;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;

namespace NationalInstruments.InstrumentFramework.Resources
{
    public static class Strings
    {
        public static string GPluginProviderName => "G Plug-ins";
    }
}

namespace NationalInstruments.InstrumentFramework.Services
{
    public interface IAttributeDisplayInformation
    {
    }
}

namespace NationalInstruments.InstrumentFramework.Plugins
{
    /// <summary>
    /// Panel sizes. Full and Large are one size, Compact and Small the other.
    /// </summary>
    [Flags]
    public enum PanelPresentation
    {
        Full = 1,
        Compact = 2,
        Large = Full,
        Small = Compact
    }

    public interface IPanelPluginInformation
    {
        string Path { get; }

        string UniqueName { get; }

        string DisplayName { get; }

        string GroupName { get; }

        string PanelType { get; }

        string VIName { get; }

        PanelPresentation SupportedPresentations { get; }
    }

    /// <summary>
    /// Discovers panel plug-ins. The same content as <see cref="HostedContent.IDiscoverHostedContent"/>,
    /// queried asynchronously.
    /// </summary>
    public interface IDiscoverHostedContent
    {
        string PluginType { get; }

        string ModelDefinitionType { get; }

        string DefinitionType { get; }

        Task<IEnumerable<IPanelPluginInformation>> QueryPluginInformationAsync();
    }

    /// <summary>
    /// Reads the parts of a plug-in's command-line configuration, such as
    /// <c>{edit-time-configuration: {"a":1}, run-time-configuration: {"b":2}}</c>.
    /// </summary>
    public static class PluginCommandLineParser
    {
        public static string ParseEditTimeConfiguration(string configuration)
        {
            return ParsePart(configuration, "edit-time-configuration");
        }

        public static string ParseRunTimeConfiguration(string configuration)
        {
            return ParsePart(configuration, "run-time-configuration");
        }

        /// <summary>
        /// Returns the value after "key:": a bracketed value to its matching bracket, a quoted
        /// string without its quotes, or plain text to the next comma or closing brace. Null when
        /// the key is missing.
        /// </summary>
        private static string ParsePart(string configuration, string key)
        {
            int keyIndex = configuration?.IndexOf(key + ":", StringComparison.Ordinal) ?? -1;
            if (keyIndex < 0)
            {
                return null;
            }

            int start = keyIndex + key.Length + 1;
            while (start < configuration.Length && char.IsWhiteSpace(configuration[start]))
            {
                start++;
            }

            int depth = 0;
            bool inString = false;
            for (int i = start; i < configuration.Length; i++)
            {
                char c = configuration[i];
                if (inString)
                {
                    if (c == '\\')
                    {
                        i++;
                    }
                    else if (c == '"')
                    {
                        inString = false;
                        if (depth == 0)
                        {
                            return configuration.Substring(start + 1, i - start - 1);
                        }
                    }
                }
                else if (c == '"')
                {
                    inString = true;
                }
                else if (c == '{' || c == '[')
                {
                    depth++;
                }
                else if (c == '}' || c == ']')
                {
                    if (depth == 0)
                    {
                        return configuration.Substring(start, i - start).Trim();
                    }

                    if (--depth == 0)
                    {
                        return configuration.Substring(start, i - start + 1);
                    }
                }
                else if (c == ',' && depth == 0)
                {
                    return configuration.Substring(start, i - start).Trim();
                }
            }

            return configuration.Substring(start).Trim();
        }
    }
}

namespace NationalInstruments.InstrumentFramework.HostedContent
{
    /// <summary>
    /// Panel sizes of hosted content, with the values of <see cref="Plugins.PanelPresentation"/>.
    /// </summary>
    public enum PanelPresentation
    {
        Main = 1,
        Thumbnail = 2
    }

    public interface IHostedPluginInformation
    {
        string UniqueName { get; }

        string DisplayName { get; }

        IEnumerable<PanelPresentation> SupportedPresentations { get; }
    }

    /// <summary>
    /// Discovers hosted content. The same content as <see cref="Plugins.IDiscoverHostedContent"/>,
    /// queried synchronously.
    /// </summary>
    public interface IDiscoverHostedContent
    {
        string PluginType { get; }

        string ModelDefinitionType { get; }

        string DefinitionType { get; }

        IEnumerable<IHostedPluginInformation> QueryPluginInformation();
    }

    /// <summary>
    /// What the host hands a definition made for discovered content.
    /// </summary>
    public interface IHostedContentInformation
    {
        IEnumerable<string> StartupContent { get; set; }

        PanelPresentation PanelPresentation { get; set; }
    }

    public interface IHostedApplicationDocument
    {
        void StopAllOutputs();
    }

    /// <summary>
    /// The host's plug-ins folder, set by the host.
    /// </summary>
    public static class HostedApplicationsUtility
    {
        public static string LabviewPluginsDirectory { get; set; }
    }

    public static class HostedApplicationsPreferences
    {
        public static bool AreHostedApplicationsAllowed { get; set; } = true;

        public static bool AreLabviewPluginsAllowed { get; set; } = true;
    }
}

namespace NationalInstruments.InstrumentFramework.Document.Plugins
{
    /// <summary>
    /// A panel plug-in on the palette.
    /// </summary>
    public abstract class PanelPluginDescription
    {
        public abstract string UniqueName { get; }

        public abstract string DisplayName { get; }

        public abstract string GroupName { get; }

        public abstract string PanelType { get; }

        public abstract PanelPresentation SupportedPresentations { get; }

        public abstract void InitializeNewPanel(PanelInitializationInfo initializationInfo);
    }

    public sealed class PanelInitializationInfo
    {
        public PanelInitializationInfo(Definition definition, string pluginConfiguration)
        {
            Definition = definition;
            PluginConfiguration = pluginConfiguration;
        }

        public Definition Definition { get; }

        public string PluginConfiguration { get; }
    }

    public interface IPanelPluginProvider
    {
        string PluginType { get; }

        BindingKeyword ModelDefinitionType { get; }

        Task<IEnumerable<PanelPluginDescription>> QueryPluginInformationAsync();
    }

    public interface IPanelPluginDocument
    {
        string PromptOnCloseMessage { get; }

        bool IsRunning { get; }

        void StopAllOutputs();
    }

    public static class PluginsPreferences
    {
        public static bool AddVISearchPathsForGPluginsEnabled { get; set; }
    }
}

namespace NationalInstruments.InstrumentFramework.Document.SourceModel
{
    public abstract class DefinitionDocument : Shell.Document
    {
    }

    /// <summary>
    /// An error page in place of a document's view.
    /// </summary>
    public sealed class ErrorDocumentInformation : IDocumentEditControlInfo
    {
        public ErrorDocumentInformation(Shell.Document document, string header, string message, string details)
        {
            Document = document;
            Header = header;
            Message = message;
            Details = details;
        }

        public Shell.Document Document { get; }

        public string Header { get; }

        public string Message { get; }

        public string Details { get; }
    }

    public static class ShellUtilities
    {
        public static IEnumerable<IDocumentEditControlInfo> CreateErrorDocumentInformation(Shell.Document document, string header, string message, string details, object image)
        {
            return new IDocumentEditControlInfo[] { new ErrorDocumentInformation(document, header, message, details) };
        }

        public static IEnumerable<IDocumentEditControlInfo> CreateMissingPluginErrorDocumentInformation(this Shell.Document document, string uniqueName)
        {
            return CreateErrorDocumentInformation(document, "Plug-in not found", "No plug-in with the unique name \"" + uniqueName + "\" is installed.", string.Empty, null);
        }
    }

    /// <summary>
    /// The panel size of a placed panel, which the host sets when it places the panel.
    /// </summary>
    public static class PanelPresentationExtensions
    {
        private static readonly ConditionalWeakTable<Definition, object> _presentations = new ConditionalWeakTable<Definition, object>();

        public static PanelPresentation GetPanelPresentation(this Definition definition)
        {
            return _presentations.TryGetValue(definition, out object presentation) ? (PanelPresentation)presentation : PanelPresentation.Full;
        }

        public static void SetPanelPresentation(this Definition definition, PanelPresentation presentation)
        {
            _presentations.Remove(definition);
            _presentations.Add(definition, presentation);
        }
    }
}

namespace NationalInstruments.InstrumentFramework.TestStandIntegration
{
    /// <summary>
    /// What the test sequencer reads of a panel.
    /// </summary>
    public interface ITestStandIntegrationOperations
    {
        string InstanceName { get; }

        string DisplayName { get; }

        string TypeName { get; }

        string CreateRuntimeConfiguration();
    }

    public interface ITestStandIntegrationOperationsProvider
    {
        ITestStandIntegrationOperations TestStandIntegrationOperations { get; }
    }

    /// <summary>
    /// Names a custom plug-in panel and reads its run-time configuration when asked.
    /// </summary>
    public class TestStandCustomPluginIntegrationOperations : ITestStandIntegrationOperations
    {
        private readonly CreateRuntimeConfigurationDelegate _createRuntimeConfiguration;

        public TestStandCustomPluginIntegrationOperations(string instanceName, string displayName, string typeName, CreateRuntimeConfigurationDelegate createRuntimeConfiguration)
        {
            InstanceName = instanceName;
            DisplayName = displayName;
            TypeName = typeName;
            _createRuntimeConfiguration = createRuntimeConfiguration;
        }

        public delegate string CreateRuntimeConfigurationDelegate();

        public string InstanceName { get; }

        public string DisplayName { get; }

        public string TypeName { get; }

        public string CreateRuntimeConfiguration()
        {
            return _createRuntimeConfiguration();
        }
    }
}
