/*
 * Hosts a plugin's VI inside a document editor and ties it to the plugin definition. Initialize
 * binds the view model and makes it the data context. Only when that model can build host options
 * does it host the VI in _viHostControl and create a session from the hosted VI and the
 * definition.
 */
using NationalInstruments.Shell;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.Design
{
    /// <summary>
    /// Interaction logic for GPluginView.xaml
    /// </summary>
    public partial class GPluginView : DocumentEditControl
    {
        internal const string UniqueId = "NationalInstruments.InstrumentFramework.LvDllDocument.Design.GPluginView";

        public GPluginView()
        {
            InitializeComponent();
        }

        protected override void Initialize()
        {
            base.Initialize();
            ViewModel.BindToView(this);
            DataContext = ViewModel;
            // The VI is hosted once the view model is bound, and its session links it to the definition.
            var viewModel = (GPluginViewModel)ViewModel;
            // HostVIOptions is null when the definition was not rooted or had no plugin data at
            // first read; then no VI is hosted and no session is created.
            if (viewModel.HostVIOptions != null)
            {
                GPluginSessionManager.CreateSession(_viHostControl.HostVI(viewModel.HostVIOptions), viewModel.GPluginDefinition);
            }
        }
    }

    internal sealed class GPluginViewInformation : DocumentEditControlViewModelInfo<GPluginViewModel, GPluginView>
    {
        public GPluginViewInformation(Shell.Document document)
          : base(GPluginView.UniqueId, document, null, StringExtensions.NotLocalized("LV Plugin Document"), string.Empty, string.Empty, string.Empty)
        {
        }
    }
}
