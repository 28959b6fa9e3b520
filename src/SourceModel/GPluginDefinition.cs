using NationalInstruments.Core;
using NationalInstruments.DynamicProperties;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.InstrumentFramework.Plugins;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Persistence;
using System.ComponentModel;
using System.Xml.Linq;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Describes a G Plugin instance in the application.
    /// </summary>
    public sealed class GPluginDefinition : Definition
    {
        #region constants

        /// <summary>
        /// The XML element name of a definition element describing a plugin instance.
        /// </summary>
        public const string ElementName = "GPluginDefinition";

        /// <summary>
        /// The model definition type for our definition. This is useful to both the envoy infrastructure and
        /// when enumerating the kinds of elements in a project.
        /// </summary>
        public static readonly BindingKeyword ModelDefinitionTypeKeyword = new BindingKeyword(ElementName, GPluginNamespaceSchema.ParsableNamespaceName);

        /// <summary>
        /// The model definition type in its text form, for discovered content.
        /// </summary>
        public static readonly string ModelDefinitionTypeString = ModelDefinitionTypeKeyword.ToString();

        /// <summary>
        /// Persisted so a placed instance can find its plugin again through the provider by this
        /// name.
        /// </summary>
        public static readonly PropertySymbol UniqueNamePropertySymbol =
            ExposeStaticProperty<GPluginDefinition>(
                nameof(UniqueName),
                (o) => o.UniqueName,
                (o, v) => o.UniqueName = (string)v,
                PropertySerializers.StringSerializer,
                string.Empty);
        #endregion

        #region Construction

        /// <summary>
        /// Instances are only made through Create, so Initialize always runs before use.
        /// </summary>
        private GPluginDefinition()
        {
        }

        [ExportDefinitionFactory(ElementName, GPluginNamespaceSchema.ParsableNamespaceName)]
        [XmlParserFactoryMethod(ElementName, GPluginNamespaceSchema.ParsableNamespaceName)]
        /// <summary>
        /// Creates a new <see cref="GPluginDefinition"/> instance.
        /// </summary>
        /// <param name="elementCreateInfo">Info needed to create the new element</param>
        /// <returns>The created <see cref="Definition"/></returns>
        public static GPluginDefinition Create(IElementCreateInfo elementCreateInfo)
        {
            var definition = new GPluginDefinition();
            // Initialize must run before the definition is returned to the parser or factory.
            definition.Initialize(elementCreateInfo);
            return definition;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Both configuration strings are persisted as plain strings with an empty default.
        /// </summary>
        public static readonly PropertySymbol EditTimeConfigurationPropertySymbol =
                ExposeStaticProperty<GPluginDefinition>(
                                              nameof(EditTimeConfiguration),
                (o) => o.EditTimeConfiguration,
                (o, v) => o.EditTimeConfiguration = (string)v,
                PropertySerializers.StringSerializer,
                string.Empty);
        public static readonly PropertySymbol RunTimeConfigurationPropertySymbol =
                ExposeStaticProperty<GPluginDefinition>(
                                              nameof(RunTimeConfiguration),
                (o) => o.RunTimeConfiguration,
                (o, v) => o.RunTimeConfiguration = (string)v,
                PropertySerializers.StringSerializer,
                string.Empty);

        /// <summary>
        /// Gets and sets the unique name of this plugin instance.
        /// </summary>
        public string UniqueName { get; set; } = string.Empty;

        /// <summary>
        /// Gets the <see cref="BindingKeyword"/> for this <see cref="Definition"/>'s type.
        /// </summary>
        public override BindingKeyword ModelDefinitionType
        {
            get { return ModelDefinitionTypeKeyword; }
        }

        /// <summary>
        /// Gets the XML element name that identifies this definition type.
        /// </summary>
        public override XName XmlElementName
        {
            get
            {
                return XName.Get(ElementName, GPluginNamespaceSchema.ParsableNamespaceName);
            }
        }

        /// <summary>
        /// Gets the display name of the plugin.  If we cannot find the plugin this instance came from, we return a
        /// generic error message.
        /// </summary>
        public string DisplayName
        {
            get
            {
                // A plugin that cannot be resolved still gets a readable name that includes its
                // unique name.
                return PluginData?.DisplayName ?? PluginNotFound;
            }
        }

        /// <summary>
        /// Gets the flag we want to show in the USI for build warnings to complain about this model instance
        /// referring to the plugin type we cannot find in our cache.
        /// </summary>
        public bool IsValid
        {
            // Each access repeats the provider lookup, so the result can change if the plugin
            // cache changes.
            get { return PluginData != null; }
        }

        /// <summary>
        /// Gets the panel presentation of this plugin instance.
        /// </summary>
        public PanelPresentation PanelPresentation
        {
            get { return this.GetPanelPresentation(); }
        }

        private bool _isRunning;

        /// <summary>
        /// The edit-time configuration of the plugin. Used LabVIEW Plugins use this.
        /// </summary>
        public string EditTimeConfiguration
        {
            get { return _editTimeConfiguration; }
            set
            {
                if (_editTimeConfiguration != value)
                {
                    // Enlisting first records the old value, so undo restores it through the
                    // callback; the field is then set directly for the current change.
                    TransactionRecruiter.EnlistPropertyItem(
                        this,
                        nameof(EditTimeConfiguration), _editTimeConfiguration,
                        value,
                        (string s, TransactionItemCallbackReason reason) =>
                        {
                            _editTimeConfiguration = s;
                        });
                    // Must follow the enlist call, which captures the previous value.
                    _editTimeConfiguration = value;
                }
            }
        }

        private string _editTimeConfiguration = string.Empty;

        /// <summary>
        /// The run-time configuration of the plugin. Used by LabVIEW plugins.
        /// </summary>
        public string RunTimeConfiguration
        {
            get { return _runTimeConfiguration; }
            set
            {
                if (_runTimeConfiguration != value)
                {
                    TransactionRecruiter.EnlistPropertyItem(
                        this,
                        nameof(RunTimeConfiguration), _runTimeConfiguration,
                        value,
                        (string s, TransactionItemCallbackReason reason) =>
                        {
                            _runTimeConfiguration = s;
                        });
                    // Same order as EditTimeConfiguration: enlist with the old value, then assign.
                    _runTimeConfiguration = value;
                }
            }
        }

        private string _runTimeConfiguration = string.Empty;

        /// <summary>
        /// Indicates whether the session associated with this definition is currently running.
        /// </summary>
        public bool IsRunning
        {
            get { return _isRunning; }
            set
            {
                if (_isRunning != value)
                {
                    // Raises the change notification through the transaction; GPluginDocument
                    // relays it as its own IsRunning change.
                    TransactionRecruiter.EnlistPropertyChanged(this, nameof(IsRunning));
                    _isRunning = value;
                }
            }
        }
        #endregion

        #region Helper Functions

        /// <summary>
        /// Get an instance of PluginData associated with this G Plugin instance.
        /// 
        /// May do expensive lookups every time, so cache the result if you need it for a period of time.
        /// </summary>
        public PluginData? PluginData
        {
            get
            {
                // The return value of the lookup is ignored; data is null when no plugin matches
                // UniqueName.
                Host.GetSharedExportedValue<GPluginProvider>().TryGetGPluginDataFromUniqueName(UniqueName, out var data);
                return data;
            }
        }

        /// <summary>
        /// Gets whether or not this definition uses a unique identifier. RootType elements must return false, as
        /// they will only ever have a single instance. Other element types do not have uniqueness enforced,
        /// which indicates that the definition name property needs a unique value.
        /// </summary>
        protected override bool UsesUniqueIdentifier
        {
            get { return true; }
        }

        /// <summary>
        /// Gets an error message indicating the plugin was not found.
        /// </summary>
        private string PluginNotFound => string.Format(Strings.PluginNotFoundErrorFormat, UniqueName);

        /// <summary>
        /// Applies command line configuration to a plugin. If plugin commandline contains {edit-time-configuration: {...}} data, then edit-time-configuration will be applied
        /// If plugin commandline contains {run-time-configuration: {...}} data, then run-time-configuration will be applied
        /// </summary>
        internal void ApplyCommandLineConfiguration(string pluginConfiguration)
        {
            // Either part may be missing from the command line, giving null or empty, and then
            // that configuration is left unchanged.
            string pluginEditTimeConfiguration = PluginCommandLineParser.ParseEditTimeConfiguration(pluginConfiguration);
            string pluginRunTimeConfiguration = PluginCommandLineParser.ParseRunTimeConfiguration(pluginConfiguration);

            // Both assignments share one transaction, so they commit or undo together.
            using (IActiveTransaction transaction = TransactionManager.BeginTransaction(
                "Set initial plugin configuration",
                TransactionPurpose.Other))
            {
                if (!string.IsNullOrEmpty(pluginEditTimeConfiguration))
                {
                    EditTimeConfiguration = pluginEditTimeConfiguration;
                }

                if (!string.IsNullOrEmpty(pluginRunTimeConfiguration))
                {
                    RunTimeConfiguration = pluginRunTimeConfiguration;
                }

                transaction.Commit();
            }
        }

        #endregion
    }
}
