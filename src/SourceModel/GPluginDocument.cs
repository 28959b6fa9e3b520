/*
 * Presents a G plugin instance as a panel document by reading its running state, display name and
 * run-time configuration from the wrapped GPluginDefinition. Model changes to the definition's
 * IsRunning are re-raised as this document's own notification. The edit control is either the
 * plugin view or a missing-plugin error view, chosen by whether plugin data can be found for the
 * unique name. On close, any session registered for the definition is shut down before the base
 * close runs.
 */
using System.Collections.Generic;
using NationalInstruments.Composition;
using NationalInstruments.InstrumentFramework.Document.Plugins;
using NationalInstruments.InstrumentFramework.Document.SourceModel;
using NationalInstruments.InstrumentFramework.LvDllDocument.Design;
using NationalInstruments.InstrumentFramework.LvDllDocument.Design.VIHosting;
using NationalInstruments.InstrumentFramework.TestStandIntegration;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Document for a G Plugin instance.
    /// </summary>
    internal sealed class GPluginDocument : DefinitionDocument, IPanelPluginDocument, ITestStandIntegrationOperationsProvider
    {
        /// <summary>
        /// Created on first access and then reused, so the display name passed in is the one
        /// current at that moment.
        /// </summary>
        ITestStandIntegrationOperations? _testStandIntegrationOperations = null;

        public GPluginDocument(ICompositionHost host)
        {
            this.Host = host;
        }

        #region IPanelPluginDocument
        public string PromptOnCloseMessage
        {
            get { return string.Empty; }
        }

        public bool IsRunning
        {
            get { return this.GPluginDefinition.IsRunning; }
        }
        #endregion
        public GPluginDefinition GPluginDefinition
        {
            // Assumes the document's definition is always a GPluginDefinition; any other
            // definition type makes this cast throw.
            get { return (GPluginDefinition)this.Definition; }
        }
        public override bool ShowToolBar
        {
            get { return false; }
        }
        public ITestStandIntegrationOperations TestStandIntegrationOperations
        {
            get
            {
                if (_testStandIntegrationOperations == null)
                {
                    // DisplayName falls back to a plugin-not-found message when the lookup fails,
                    // and that text is what gets captured here.
                    var name = GPluginDefinition.DisplayName;
                    _testStandIntegrationOperations = new TestStandCustomPluginIntegrationOperations(
                        name,
                        name,
                        name,
                        () => GPluginDefinition.RunTimeConfiguration
                    );
                }
                return _testStandIntegrationOperations;
            }
        }
        public bool TestStandEditModeInProgress { get; set; }

        public override DocumentToolBarViewModel CreateToolBarViewModel()
        {
            return new DocumentToolBarViewModel();
        }

        /// <summary>
        /// Stops all outputs of the session associated with this plugin instance.
        /// </summary>
        public void StopAllOutputs()
        {
            // A definition with no registered session has nothing to stop, so this does nothing.
            if (GPluginSessionManager.TryLookupSession(GPluginDefinition, out var session))
            {
                session.StopAllOutputs();
            }
        }

        /// <summary>
        /// Called when the user changes the device timing offset site filter.
        /// </summary>
        public void OnSiteFilterChanged(IEnumerable<int> chosenSites)
        {
        }
        public override void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem)
        {
            base.ModelPropertyChanged(modelElement, propertyName, transactionItem);
            // Only the definition's own property changes are forwarded; other elements are left to
            // the base handling.
            if (!(modelElement is GPluginDefinition))
                return;

            if (propertyName == "IsRunning")
            {
                // IsRunning on this document reads through to the definition, so bindings to it
                // only refresh when this notification is raised.
                NotifyPropertyChanged("IsRunning");
            }
        }
        protected override IEnumerable<IDocumentEditControlInfo> CreateDefaultEditControls()
        {
            // IsValid does a plugin lookup by unique name each time it is read.
            if (GPluginDefinition.IsValid)
            {
                var viewInformation = new GPluginViewInformation(this);
                return new IDocumentEditControlInfo[] { viewInformation };
            }
            else
            {
                return this.CreateMissingPluginErrorDocumentInformation(GPluginDefinition.UniqueName);
            }
        }

        protected override void FinalizeCloseInternal(bool removeFromProject)
        {
            // The session is closed before the base close, using the host id and VI reference
            // taken from the host control found by the session's HostId.
            if (GPluginSessionManager.TryLookupSession(this.GPluginDefinition, out var pluginSession))
            {
                var hostControl = Exports.LookupHostControl(pluginSession.HostId);
                hostControl.TryGetHostIdAndVIReference(out var hostId, out var viReference);
                GPluginSessionManager.CloseSession(hostId, hostControl.CloseVIAsync(), viReference);
            }

            base.FinalizeCloseInternal(removeFromProject);
        }
    }
}
