/*
 * Holds the model element behind an LvDll document and drives the plugin that runs its VI. The
 * display name, DLL file name, VI to run and the edit-time and run-time configuration strings are
 * transactional, serialized string properties. PluginSupport validates the DLL copy in the plugins
 * directory and caches either a working or a null support object. StartApplication launches the VI
 * and stores the returned configuration reference, whose setter starts a one-second polling timer,
 * and each poll writes changed configuration back through top-level transactions. StopApplication
 * clears the reference and closes the plugin.
 */
namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    public sealed class LvDllDefinition : NationalInstruments.SourceModel.Definition, NationalInstruments.InstrumentFramework.HostedContent.IHostedContentInformation, NationalInstruments.SourceModel.IMemento {
        public const string ElementName = "LvDllDefinition";
        public const string DefinitionType = "NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel.LvDllDefinition";
        /// <summary>
        /// This collection is empty, so no attributes are synchronized through this element as a
        /// memento.
        /// </summary>
        public System.Collections.Generic.IReadOnlyCollection<NationalInstruments.DynamicProperties.IAttribute> SynchronizedAttributes { get; } = new NationalInstruments.DynamicProperties.IAttribute[0];

        /// <summary>
        /// The interval of the timer that polls a running panel for its configuration.
        /// </summary>
        private const int GetConfigurationTimerIntervalInMilliseconds = 1000;

        /// <summary>
        /// The constructor is private, so instances come only from Create, which runs Init with the
        /// create info.
        /// </summary>
        private LvDllDefinition() {
        }

        public string DisplayName {
            get {
                return this.displayName;
            }
            set {
                // Every string property follows this pattern: skip an equal value, enlist a
                // transaction item holding the old and new values, then assign. The callback
                // writes the field rather than the property, so applying the item enlists nothing
                // new.
                if (this.displayName != value) {
                    this.TransactionRecruiter.EnlistPropertyItem(this, "DisplayName", this.displayName, value, delegate (string s, NationalInstruments.SourceModel.TransactionItemCallbackReason reason) {
                        this.displayName = s;
                    }, NationalInstruments.SourceModel.TransactionHints.None);
                    this.displayName = value;
                }
            }
        }

        private NationalInstruments.InstrumentFramework.LvDllDocument.Internal.ILabviewPluginSupport pluginSupport;

        private string displayName;

        private string labviewDllFileName;

        private string viToRun;

        /// <summary>
        /// Both configuration fields start empty rather than null, unlike viToRun and the name
        /// fields.
        /// </summary>
        private string editTimeConfiguration = string.Empty;

        private string runTimeConfiguration = string.Empty;

        private System.Collections.Generic.IEnumerable<string> startupContent;

        /// <summary>
        /// This reference is nonzero while a launched panel's configuration handle is open; polling
        /// does nothing while it is zero.
        /// </summary>
        private ulong configurationDataValueReference;

        private System.Timers.Timer getConfigurationTimer;

        /// <summary>
        /// Each property symbol registers one string property by name, with a getter, setter,
        /// string serializer and an empty default.
        /// </summary>
        public static readonly NationalInstruments.DynamicProperties.PropertySymbol DisplayNamePropertySymbol = NationalInstruments.SourceModel.Element.ExposeStaticProperty<LvDllDefinition>("DisplayName", (LvDllDefinition o) => o.DisplayName, (LvDllDefinition o, object v) => o.DisplayName = (string)v, NationalInstruments.SourceModel.Persistence.PropertySerializers.StringSerializer, string.Empty);

        public string DllFileName {
            get {
                return this.labviewDllFileName;
            }
            set {
                if (this.labviewDllFileName != value) {
                    this.TransactionRecruiter.EnlistPropertyItem(this, "DllFileName", this.labviewDllFileName, value, delegate (string s, NationalInstruments.SourceModel.TransactionItemCallbackReason reason) {
                        this.labviewDllFileName = s;
                    }, NationalInstruments.SourceModel.TransactionHints.None);
                    this.labviewDllFileName = value;
                }
            }
        }

        /// <summary>
        /// The symbol is named LvDllPath but exposes the DllFileName property.
        /// </summary>
        public static readonly NationalInstruments.DynamicProperties.PropertySymbol LvDllPathPropertySymbol = NationalInstruments.SourceModel.Element.ExposeStaticProperty<LvDllDefinition>("DllFileName", (LvDllDefinition o) => o.DllFileName, (LvDllDefinition o, object v) => o.DllFileName = (string)v, NationalInstruments.SourceModel.Persistence.PropertySerializers.StringSerializer, string.Empty);

        public string ViToRun {
            get {
                return this.viToRun;
            }
            set {
                if (this.viToRun != value) {
                    this.TransactionRecruiter.EnlistPropertyItem(this, "ViToRun", this.viToRun, value, delegate (string s, NationalInstruments.SourceModel.TransactionItemCallbackReason reason) {
                        this.viToRun = s;
                    }, NationalInstruments.SourceModel.TransactionHints.None);
                    this.viToRun = value;
                }
            }
        }

        public static readonly NationalInstruments.DynamicProperties.PropertySymbol ViToRunPropertySymbol = NationalInstruments.SourceModel.Element.ExposeStaticProperty<LvDllDefinition>("ViToRun", (LvDllDefinition o) => o.ViToRun, (LvDllDefinition o, object v) => o.ViToRun = (string)v, NationalInstruments.SourceModel.Persistence.PropertySerializers.StringSerializer, string.Empty);

        public string EditTimeConfiguration {
            get {
                return this.editTimeConfiguration;
            }
            set {
                if (this.editTimeConfiguration != value) {
                    this.TransactionRecruiter.EnlistPropertyItem(this, "EditTimeConfiguration", this.editTimeConfiguration, value, delegate (string s, NationalInstruments.SourceModel.TransactionItemCallbackReason reason) {
                        this.editTimeConfiguration = s;
                    }, NationalInstruments.SourceModel.TransactionHints.None);
                    this.editTimeConfiguration = value;
                }
            }
        }

        public static readonly NationalInstruments.DynamicProperties.PropertySymbol EditTimeConfigurationPropertySymbol = NationalInstruments.SourceModel.Element.ExposeStaticProperty<LvDllDefinition>("EditTimeConfiguration", (LvDllDefinition o) => o.EditTimeConfiguration, (LvDllDefinition o, object v) => o.EditTimeConfiguration = (string)v, NationalInstruments.SourceModel.Persistence.PropertySerializers.StringSerializer, string.Empty);

        public string RunTimeConfiguration {
            get {
                return this.runTimeConfiguration;
            }
            set {
                if (this.runTimeConfiguration != value) {
                    base.TransactionRecruiter.EnlistPropertyItem(this, "RunTimeConfiguration", this.runTimeConfiguration, value, delegate (string s, NationalInstruments.SourceModel.TransactionItemCallbackReason reason) {
                        this.runTimeConfiguration = s;
                    }, NationalInstruments.SourceModel.TransactionHints.None);
                    this.runTimeConfiguration = value;
                }
            }
        }

        public static readonly NationalInstruments.DynamicProperties.PropertySymbol RunTimeConfigurationPropertySymbol = NationalInstruments.SourceModel.Element.ExposeStaticProperty<LvDllDefinition>("RunTimeConfiguration", (LvDllDefinition o) => o.RunTimeConfiguration, (LvDllDefinition o, object v) => o.RunTimeConfiguration = (string)v, NationalInstruments.SourceModel.Persistence.PropertySerializers.StringSerializer, string.Empty);

        public override System.Xml.Linq.XName XmlElementName {
            get {
                // Pairs the element name with the schema namespace; this must match the
                // XmlParserFactoryMethod attribute on Create, or saved elements will not map to
                // the factory.
                return System.Xml.Linq.XName.Get(ElementName, LvDllNamespaceSchema.ParsableNamespaceName);
            }
        }

        protected override bool UsesUniqueIdentifier {
            get {
                return true;
            }
        }

        /// <summary>
        /// Registered under DefinitionType, the binding keyword that
        /// LvDllInitializeEnvoy.InitializeItem returns, so saved documents map back to this
        /// factory.
        /// </summary>
        [NationalInstruments.SourceModel.ExportDefinitionFactory(DefinitionType)]
        [NationalInstruments.SourceModel.Persistence.XmlParserFactoryMethod(ElementName, LvDllNamespaceSchema.ParsableNamespaceName)]
        public static LvDllDefinition Create(NationalInstruments.SourceModel.IElementCreateInfo elementCreateInfo) {
            LvDllDefinition lvDllDefinition = new LvDllDefinition();
            lvDllDefinition.Init(elementCreateInfo);
            return lvDllDefinition;
        }

        public ulong InstrumentStudioEvent { get; set; }

        public ulong ConfigurationDataValueReference {
            get {
                return this.configurationDataValueReference;
            }
            set {
                this.configurationDataValueReference = value;
                // Zero with a live timer unhooks, stops and disposes the timer and returns. Any
                // other case creates a timer only when none exists, so later sets reuse it.
                // Example: a launch returning 7 starts 1000 ms polling, and StopApplication's set
                // to 0 then releases the timer.
                if (this.configurationDataValueReference == 0UL && this.getConfigurationTimer != null) {
                    this.getConfigurationTimer.Elapsed -= new System.Timers.ElapsedEventHandler(this.QueryPluginConfiguration);
                    this.getConfigurationTimer.Stop();
                    this.getConfigurationTimer.Dispose();
                    this.getConfigurationTimer = null;
                    return;
                }
                if (this.getConfigurationTimer == null) {
                    // System.Timers.Timer raises Elapsed on thread-pool threads, so polls can
                    // overlap other callers; QueryPluginConfiguration and StopApplication both
                    // take the instance lock.
                    this.getConfigurationTimer = new System.Timers.Timer(GetConfigurationTimerIntervalInMilliseconds);
                    this.getConfigurationTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.QueryPluginConfiguration);
                    this.getConfigurationTimer.Enabled = true;
                }
            }
        }

        public NationalInstruments.InstrumentFramework.HostedContent.PanelPresentation PanelPresentation { get; set; }

        public System.Collections.Generic.IEnumerable<string> StartupContent {
            get {
                return this.startupContent;
            }
            set {
                this.startupContent = value;
                // The first entry becomes the display name, and an empty sequence gives null,
                // which is passed on to the lookup; all three assignments go through the enlisting
                // setters.
                this.DisplayName = System.Linq.Enumerable.FirstOrDefault(this.startupContent);
                NationalInstruments.InstrumentFramework.LvDllDocument.Internal.LvPluginInformation pluginInformation = LvPluginDiscovery.Instance.GetPluginInformation(this.DisplayName);
                this.DllFileName = pluginInformation.Path;
                this.ViToRun = pluginInformation.ViName;
            }
        }

        internal NationalInstruments.InstrumentFramework.LvDllDocument.Internal.ILabviewPluginSupport PluginSupport {
            get {
                // The file name from DllFileName is looked up in the plugins directory, not at its
                // own path. The result is cached even on failure, so a later change to DllFileName
                // does not resolve it again.
                if (this.pluginSupport == null) {
                    string fileName = NationalInstruments.Core.IO.LongPath.GetFileName(this.DllFileName);
                    string cachedPluginFilePath = NationalInstruments.Core.IO.LongPath.Combine(NationalInstruments.InstrumentFramework.HostedContent.HostedApplicationsUtility.LabviewPluginsDirectory, fileName);
                    System.IntPtr address;
                    System.Version moduleVersion;
                    System.Version isapiVersion;
                    var validationResult = NationalInstruments.InstrumentFramework.LvDllDocument.Internal.LabviewAssemblySupport.Instance.TryGetAssemblyInformation(cachedPluginFilePath, out address, out moduleVersion, out isapiVersion);
                    // If validation succeeds, the returned module address and versions are
                    // wrapped. If it fails, whatever address came back is freed and a null support
                    // object keeps the error message, which LvDllDocument shows as its error view.
                    if (NationalInstruments.SourceModel.ValidationResultExtensions.IsValid(validationResult)) {
                        this.pluginSupport = new NationalInstruments.InstrumentFramework.LvDllDocument.Internal.LabviewPluginSupport(address, moduleVersion, isapiVersion);
                    } else {
                        NationalInstruments.InstrumentFramework.LvDllDocument.Internal.LvPluginMethods.FreeLibrary(address);
                        this.pluginSupport = new NationalInstruments.InstrumentFramework.LvDllDocument.Internal.NullLabviewPluginSupport(validationResult.ErrorMessage);
                    }
                }
                return this.pluginSupport;
            }
        }

        public void StartApplication() {
            ulong configurationDataValueReference = 0UL;
            string failureMessage;
            // On a failed launch only the message box appears: no reference is stored, so no
            // polling starts, and Initialize and Start are skipped.
            if (!this.PluginSupport.TryLaunch(this.ViToRun, this.PanelPresentation, this.EditTimeConfiguration, this.RunTimeConfiguration, out configurationDataValueReference, out failureMessage)) {
                System.Windows.MessageBox.Show(string.Format(NationalInstruments.InstrumentFramework.LvDllDocument.Resources.Strings.FailedToOpenVIMessageFormat, failureMessage));
                return;
            }
            // The reference is stored before Initialize and Start, so the timer is already running
            // while the plugin starts.
            this.ConfigurationDataValueReference = configurationDataValueReference;
            this.PluginSupport.Initialize();
            this.PluginSupport.Start();
        }

        /// <summary>
        /// The reference is cleared before Close so the timer is torn down and no poll uses a
        /// handle that is being closed; a poll already running finishes first, as both hold the
        /// element's lock.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void StopApplication() {
            // The reference is read and reset through the property so its teardown branch runs;
            // Close then receives the old value, which is zero if nothing was launched.
            ulong configurationDataValueReference = this.ConfigurationDataValueReference;
            this.ConfigurationDataValueReference = 0UL;
            this.PluginSupport.Close(configurationDataValueReference);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private void QueryPluginConfiguration(object sender, System.Timers.ElapsedEventArgs e) {
            // This reads the field directly; once StopApplication has cleared it, a pending poll
            // returns without touching the plugin.
            if (this.configurationDataValueReference != 0UL) {
                string editTimeConfiguration;
                string runTimeConfiguration;
                this.PluginSupport.GetConfiguration(this.configurationDataValueReference, out editTimeConfiguration, out runTimeConfiguration);
                // Only changed strings are written, so an unchanged panel creates no transactions.
                // Example: if the panel reports the same edit-time string and a new run-time
                // string, only RunTimeConfiguration is updated.
                bool editTimeChanged = editTimeConfiguration != this.EditTimeConfiguration;
                bool runTimeChanged = runTimeConfiguration != this.RunTimeConfiguration;
                if (editTimeChanged) {
                    this.SetPropertyThroughTransactionManager("EditTimeConfiguration", editTimeConfiguration, delegate (string v) { this.EditTimeConfiguration = v; });
                }
                if (runTimeChanged) {
                    this.SetPropertyThroughTransactionManager("RunTimeConfiguration", runTimeConfiguration, delegate (string v) { this.RunTimeConfiguration = v; });
                }
            }
        }

        private async void SetPropertyThroughTransactionManager<T>(string property, T value, System.Action<T> setTaskPropertyValue) {
            // Each update runs in its own top-level transaction named after the property. Because
            // the method is async void, QueryPluginConfiguration returns and releases its lock
            // without waiting for the commit.
            using (var updateTransaction = await this.TransactionManager.BeginTopLevelTransactionAsync(property)) {
                setTaskPropertyValue(value);
                await updateTransaction.CommitAsync();
            }
        }

    }

}
