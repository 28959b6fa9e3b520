// Stand-in for the host application's platform framework: documents, document types and toast
// notifications, in their plainest working form, with no user interface types, so that document
// code runs without WPF. Not the host's code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.SourceModel;
using NationalInstruments.SourceModel.Envoys;

namespace NationalInstruments.Shell
{
    public interface IDocumentEditControlInfo
    {
    }

    public class DocumentToolBarViewModel
    {
    }

    /// <summary>
    /// An open document of one envoy's definition.
    /// </summary>
    public abstract class Document : INotifyPropertyChanged
    {
        private Action _closed;

        public event PropertyChangedEventHandler PropertyChanged;

        public ICompositionHost Host { get; set; }

        public Envoy Envoy { get; private set; }

        public Definition Definition => Envoy?.ReferenceDefinition;

        public virtual bool ShowToolBar => true;

        /// <summary>
        /// The edit controls the host shows for this document.
        /// </summary>
        public IEnumerable<IDocumentEditControlInfo> EditControls => CreateDefaultEditControls();

        public virtual DocumentToolBarViewModel CreateToolBarViewModel()
        {
            return null;
        }

        public virtual void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem)
        {
        }

        public void Close()
        {
            FinalizeCloseInternal(false);
            _closed?.Invoke();
        }

        protected abstract IEnumerable<IDocumentEditControlInfo> CreateDefaultEditControls();

        protected virtual void FinalizeCloseInternal(bool removeFromProject)
        {
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal void Attach(Envoy envoy, Action closed)
        {
            Envoy = envoy;
            Host = Host ?? envoy.Host;
            _closed = closed;
        }
    }

    public abstract class SourceFileDocument : Document
    {
    }

    public interface IDocumentType
    {
        Envoy SelectAlternateEnvoyForDocument(Envoy envoy);

        Document CreateDocument(Envoy envoy);
    }

    public enum UserAddableState
    {
        NeverUserAddable
    }

    /// <summary>
    /// Registers a document type for the model type it names.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportDocumentTypeAttribute : Attribute
    {
        public ExportDocumentTypeAttribute(Type resourceType, string modelDefinitionType, string modelNamespace, string smallImage, string largeImage)
        {
            ModelDefinitionType = new BindingKeyword(modelDefinitionType, modelNamespace);
        }

        public ExportDocumentTypeAttribute(Type resourceType, string modelDefinitionType, string modelNamespace, string smallImage, string largeImage,
            string fileExtension, bool showInNewMenu, UserAddableState userAddable, bool singleInstance, double sortOrder, bool hideFromUser,
            string smallOverlayImage, string largeOverlayImage, bool allowsCopy, CodeReadiness readiness, string helpKeyword, bool isSystemDocument,
            CodeReadiness editorReadiness)
            : this(resourceType, modelDefinitionType, modelNamespace, smallImage, largeImage)
        {
        }

        public BindingKeyword ModelDefinitionType { get; }
    }

    /// <summary>
    /// The view model of an edit control, bound to its document by the host.
    /// </summary>
    public class DocumentEditControlViewModel
    {
        public Document Document { get; set; }

        public object View { get; private set; }

        public virtual void BindToView(object view)
        {
            View = view;
        }
    }

    public class ToastNotificationCategory
    {
        public ToastNotificationCategory(string multipleToastsLabel, object image, Action<IReadOnlyList<ToastNotification>> clickAction, string id)
        {
            MultipleToastsLabel = multipleToastsLabel;
            ClickAction = clickAction;
            Id = id;
        }

        public string MultipleToastsLabel { get; }

        public Action<IReadOnlyList<ToastNotification>> ClickAction { get; }

        public string Id { get; }
    }

    public class ToastNotification
    {
        public ToastNotification(ToastNotificationCategory category, string label, object background, string nineGridSource, double opacity, DateTime time)
        {
            Category = category;
            Label = label;
        }

        public ToastNotificationCategory Category { get; }

        public string Label { get; }
    }

    /// <summary>
    /// Keeps the toasts raised and writes them to the console; clicking a category runs its click
    /// action with the toasts of that category.
    /// </summary>
    [Export]
    public class ToastNotificationManager
    {
        private readonly List<ToastNotification> _toasts = new List<ToastNotification>();

        public IReadOnlyList<ToastNotification> Toasts => _toasts.ToArray();

        public void AddToasts(IEnumerable<ToastNotification> toasts)
        {
            foreach (ToastNotification toast in toasts)
            {
                _toasts.Add(toast);
                Console.WriteLine("[toast] " + toast.Category.MultipleToastsLabel + ": " + toast.Label);
            }
        }

        public void Click(ToastNotificationCategory category)
        {
            category.ClickAction(_toasts.Where(t => t.Category == category).ToArray());
        }
    }
}
