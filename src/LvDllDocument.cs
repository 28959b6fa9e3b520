/*
 * Provides the shell document for an LvDllDefinition. It exposes the definition as its model and
 * shows either the plugin view or an error view, depending on which plugin support the definition
 * resolved. It also hands out integration operations that read the run-time configuration from the
 * definition. Observers are registered on the definition through the transaction manager's
 * notification manager. Closing the document stops the hosted application before the base close
 * runs, and LvDllDocumentType.CreateDocument makes a new instance each time and sets its Host.
 */
namespace NationalInstruments.InstrumentFramework.LvDllDocument
{
    [System.ComponentModel.Composition.Export(typeof(LvDllDocument))]
    [System.ComponentModel.Composition.PartCreationPolicy(System.ComponentModel.Composition.CreationPolicy.NonShared)]
    internal class LvDllDocument : NationalInstruments.Shell.SourceFileDocument, NationalInstruments.InstrumentFramework.HostedContent.IHostedApplicationDocument, NationalInstruments.InstrumentFramework.TestStandIntegration.ITestStandIntegrationOperationsProvider {

        public override bool ShowToolBar {
            get {
                return false;
            }
        }

        public SourceModel.LvDllDefinition LvDllDefinition {
            get {
                // This is a cast, not a conversion, so any definition other than an
                // LvDllDefinition makes this getter throw InvalidCastException.
                return (SourceModel.LvDllDefinition)this.Definition;
            }
        }

        public NationalInstruments.InstrumentFramework.TestStandIntegration.ITestStandIntegrationOperations TestStandIntegrationOperations {
            get {
                // The operations object is built on first access and cached in the field. All
                // three name arguments take the display name as it was at that moment, while the
                // delegate reads RunTimeConfiguration when invoked, so it yields the current value
                // rather than a snapshot.
                if (this.testStandIntegrationOperations == null) {
                    string displayName = this.LvDllDefinition.DisplayName;
                    this.testStandIntegrationOperations = new NationalInstruments.InstrumentFramework.TestStandIntegration.TestStandCustomPluginIntegrationOperations(displayName, displayName, displayName, new NationalInstruments.InstrumentFramework.TestStandIntegration.TestStandCustomPluginIntegrationOperations.CreateRuntimeConfigurationDelegate(() => {
                        return this.LvDllDefinition.RunTimeConfiguration;
                    }));
                }
                return this.testStandIntegrationOperations;
            }
        }

        public NationalInstruments.SourceModel.IMemento SynchronizationOperationsObject {
            get {
                // The definition itself serves as the synchronization memento, and its
                // SynchronizedAttributes collection is empty.
                return this.LvDllDefinition;
            }
        }

        public bool TestStandEditModeInProgress { get; set; }

        private NationalInstruments.SourceModel.IModelNotificationManager NotificationManager {
            get {
                return this.Definition.TransactionManager.NotificationManager;
            }
        }

        private NationalInstruments.InstrumentFramework.TestStandIntegration.ITestStandIntegrationOperations testStandIntegrationOperations;

        public override NationalInstruments.Shell.DocumentToolBarViewModel CreateToolBarViewModel() {
            return new NationalInstruments.Shell.DocumentToolBarViewModel();
        }

        public void AddLvDllDefinitionObserver(NationalInstruments.SourceModel.IModelObserver observer) {
            // The null-conditional skips registration only when there is no notification manager;
            // Definition.TransactionManager itself is dereferenced without a check, and removal
            // below follows the same rule.
            this.NotificationManager?.AddObserver(this.LvDllDefinition, observer);
        }

        public void RemoveLvDllDefinitionObserver(NationalInstruments.SourceModel.IModelObserver observer) {
            this.NotificationManager?.RemoveObserver(this.LvDllDefinition, observer);
        }

        public System.Collections.Generic.IReadOnlyCollection<NationalInstruments.InstrumentFramework.Services.IAttributeDisplayInformation> CollectAttributesForTestStandExport(System.Collections.Generic.IEnumerable<string> sourceNames) {
            // sourceNames is never read, so every call, including one with null, gets an empty
            // array.
            return new NationalInstruments.InstrumentFramework.Services.IAttributeDisplayInformation[0];
        }

        public void StopAllOutputs() {
            // This goes to whichever support object the definition resolved; the first access to
            // PluginSupport validates the cached plugin file.
            this.LvDllDefinition.PluginSupport.StopAllOutputs();
        }

        protected override System.Collections.Generic.IEnumerable<NationalInstruments.Shell.IDocumentEditControlInfo> CreateDefaultEditControls() {
            // PluginSupport only ever holds a LabviewPluginSupport, which means the plugin file
            // validated, or a NullLabviewPluginSupport. In the second case its Message becomes the
            // error body, under a header formatted with the display name.
            if (this.LvDllDefinition.PluginSupport is NationalInstruments.InstrumentFramework.LvDllDocument.Internal.LabviewPluginSupport) {
                return new Design.LvDllViewInformation[] { new Design.LvDllViewInformation(this) };
            }
            return NationalInstruments.InstrumentFramework.Document.SourceModel.ShellUtilities.CreateErrorDocumentInformation(this, string.Format(NationalInstruments.InstrumentFramework.LvDllDocument.Resources.Strings.ApplicationNotSupportHeaderFormat, this.LvDllDefinition.DisplayName), ((NationalInstruments.InstrumentFramework.LvDllDocument.Internal.NullLabviewPluginSupport)this.LvDllDefinition.PluginSupport).Message, string.Empty, null);
        }

        protected override void FinalizeCloseInternal(bool removeFromProject) {
            // Stopping first clears the configuration reference, which tears down the polling
            // timer, and closes the plugin; only then does the base teardown run with the caller's
            // removeFromProject flag.
            this.LvDllDefinition.StopApplication();
            base.FinalizeCloseInternal(removeFromProject);
        }
    }
}
