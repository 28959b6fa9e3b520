// Stand-in for the host application's platform framework: the WPF base of document views. WPF
// compiles here but does not run. Not the host's code.
using System.Windows.Controls;

namespace NationalInstruments.Shell
{
    public class DocumentEditControl : UserControl
    {
        public DocumentEditControlViewModel ViewModel { get; set; }

        /// <summary>
        /// Called once the host has set <see cref="ViewModel"/>.
        /// </summary>
        protected virtual void Initialize()
        {
        }

        internal void InitializeWith(DocumentEditControlViewModel viewModel)
        {
            ViewModel = viewModel;
            Initialize();
        }
    }

    /// <summary>
    /// Describes an edit control of a document: the host makes its view model and view from it.
    /// </summary>
    public class DocumentEditControlViewModelInfo<TViewModel, TView> : IDocumentEditControlInfo
        where TViewModel : DocumentEditControlViewModel, new()
        where TView : DocumentEditControl, new()
    {
        public DocumentEditControlViewModelInfo(string uniqueId, Document document, object image, string name, string toolTip, string helpKeyword, string category)
        {
            UniqueId = uniqueId;
            Document = document;
            Name = name;
        }

        public string UniqueId { get; }

        public Document Document { get; }

        public string Name { get; }

        public TView CreateView()
        {
            var view = new TView();
            view.InitializeWith(new TViewModel { Document = Document });
            return view;
        }
    }
}
