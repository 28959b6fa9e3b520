using System.Windows;
using NationalInstruments.Shell;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    /// <summary>
    /// Interaction logic for LvDllView.xaml: starts the plug-in when loaded and hosts its window.
    /// </summary>
    public partial class LvDllView : DocumentEditControl
    {
        internal const string UniqueId = "NationalInstruments.InstrumentFramework.LvDllDocument.Design.LvDllView";

        public LvDllView()
        {
            InitializeComponent();
            Loaded += HandleLoaded;
            Unloaded += HandleUnloaded;
            SizeChanged += HandleSizeChanged;
        }

        private SourceModel.LvDllDefinition LvDllDefinition
        {
            get { return ((LvDllDocument)ViewModel.Document).LvDllDefinition; }
        }

        /// <summary>
        /// The document shows this view only for a loaded plug-in.
        /// </summary>
        private Internal.LabviewPluginSupport PluginSupport
        {
            get { return (Internal.LabviewPluginSupport)LvDllDefinition.PluginSupport; }
        }

        private void HandleLoaded(object sender, RoutedEventArgs e)
        {
            LvDllDefinition.StartApplication();
            PluginSupport.SetExternalWindowsParent(_windowsFormsHost);
        }

        private void HandleSizeChanged(object sender, SizeChangedEventArgs e)
        {
            PluginSupport.RedrawHostedPanel();
        }

        private void HandleUnloaded(object sender, RoutedEventArgs e)
        {
            PluginSupport.UnhostLvDll();
        }
    }

    /// <summary>
    /// Ties the view to its view model under the view's unique id.
    /// </summary>
    internal sealed class LvDllViewInformation : DocumentEditControlViewModelInfo<DocumentEditControlViewModel, LvDllView>
    {
        public LvDllViewInformation(Shell.Document document)
          : base(LvDllView.UniqueId, document, null, StringExtensions.NotLocalized("LV Plugin Document"), string.Empty, string.Empty, string.Empty)
        {
        }
    }
}
