// Stand-in for the host application's platform framework: the source model (elements, definitions,
// transactions, persistence attributes) in its plainest working form. Transactions commit and tell
// observers and documents; there is no undo history. Not the host's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DynamicProperties;
using NationalInstruments.SourceModel.Envoys;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.SourceModel
{
    /// <summary>
    /// Element keeps a per-type list of exposed properties, filled by ExposeStaticProperty, and
    /// GetExposedProperties first runs the type's static constructor so that those registrations
    /// exist before the list is read. A Definition takes its host and transaction manager from the
    /// project in its create info. The recruiter hands each property change to the manager, which
    /// keeps a per-thread chain of open transactions: a nested commit passes its items and undo
    /// callbacks to its parent, a top-level commit tells matching observers and ModelChanged under
    /// the model lock, and disposing without a commit runs the undo callbacks newest first.
    /// </summary>
    public interface IElementCreateInfo
    {
    }

    internal sealed class ElementCreateInfo : IElementCreateInfo
    {
        public ElementCreateInfo(Project project, BindingKeyword modelDefinitionType)
        {
            Project = project;
            ModelDefinitionType = modelDefinitionType;
        }

        public Project Project { get; }

        public BindingKeyword ModelDefinitionType { get; }
    }

    public interface IMemento
    {
    }

    public abstract class Element
    {
        private static readonly Dictionary<Type, List<PropertySymbol>> _exposedProperties = new Dictionary<Type, List<PropertySymbol>>();

        /// <summary>
        /// Exposes a property of <typeparamref name="T"/> for saving and loading.
        /// </summary>
        public static PropertySymbol ExposeStaticProperty<T>(string name, Func<T, object> getter, Action<T, object> setter, PropertySerializer serializer, object defaultValue)
            where T : Element
        {
            var symbol = new PropertySymbol(name, typeof(T), o => getter((T)o), (o, v) => setter((T)o, v), serializer, defaultValue);
            lock (_exposedProperties)
            {
                if (!_exposedProperties.TryGetValue(typeof(T), out var symbols))
                {
                    _exposedProperties.Add(typeof(T), symbols = new List<PropertySymbol>());
                }

                symbols.Add(symbol);
            }

            return symbol;
        }

        internal static IReadOnlyList<PropertySymbol> GetExposedProperties(Type type)
        {
            RuntimeHelpers.RunClassConstructor(type.TypeHandle);
            lock (_exposedProperties)
            {
                return _exposedProperties.TryGetValue(type, out var symbols) ? symbols.ToArray() : new PropertySymbol[0];
            }
        }
    }

    public abstract class Definition : Element
    {
        private BindingKeyword _modelDefinitionType;

        public ICompositionHost Host { get; private set; }

        public TransactionManager TransactionManager { get; private set; }

        public TransactionRecruiter TransactionRecruiter => TransactionManager.Recruiter;

        public Envoy ReferencingEnvoy { get; internal set; }

        /// <summary>
        /// True while the definition belongs to a project.
        /// </summary>
        public bool Rooted => ReferencingEnvoy != null;

        public virtual BindingKeyword ModelDefinitionType => _modelDefinitionType;

        public abstract XName XmlElementName { get; }

        protected virtual bool UsesUniqueIdentifier => false;

        protected void Initialize(IElementCreateInfo elementCreateInfo)
        {
            var createInfo = (ElementCreateInfo)elementCreateInfo;
            Host = createInfo.Project.Host;
            TransactionManager = createInfo.Project.TransactionManager;
            _modelDefinitionType = createInfo.ModelDefinitionType;
        }

        protected void Init(IElementCreateInfo elementCreateInfo)
        {
            Initialize(elementCreateInfo);
        }

        public IDisposable AcquireModelReadLock()
        {
            return TransactionManager.AcquireModelLock();
        }
    }

    public enum TransactionPurpose
    {
        Other,
        User,
        NonUser,
        ModelOperationAndUserInteraction,
        UndoableUserInteraction
    }

    public enum TransactionHints
    {
        None
    }

    public enum TransactionItemCallbackReason
    {
        Undo
    }

    /// <summary>
    /// One change of one property of an element.
    /// </summary>
    public sealed class TransactionItem
    {
        public TransactionItem(Element element, string propertyName, object oldValue, object newValue)
        {
            Element = element;
            PropertyName = propertyName;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public Element Element { get; }

        public string PropertyName { get; }

        public object OldValue { get; }

        public object NewValue { get; }
    }

    public interface IActiveTransaction : IDisposable
    {
        void Commit();

        void CommitAndDiscardUnsafely();

        Task CommitAsync();
    }

    public interface IModelObserver
    {
        void ModelPropertyChanged(Element modelElement, string propertyName, TransactionItem transactionItem);
    }

    public interface IModelNotificationManager
    {
        void AddObserver(Element element, IModelObserver observer);

        void RemoveObserver(Element element, IModelObserver observer);
    }

    /// <summary>
    /// Collects the changes made in a transaction and, when it commits, tells the observers of each
    /// changed element and raises <see cref="ModelChanged"/>. A change made outside a transaction is
    /// told at once. A transaction disposed without a commit puts the old values back.
    /// </summary>
    public sealed class TransactionManager : IModelNotificationManager
    {
        private readonly ThreadLocal<ActiveTransaction> _current = new ThreadLocal<ActiveTransaction>();
        private readonly object _modelLock = new object();
        private readonly List<Tuple<Element, IModelObserver>> _observers = new List<Tuple<Element, IModelObserver>>();

        public TransactionManager()
        {
            Recruiter = new TransactionRecruiter(this);
        }

        public event Action<TransactionItem> ModelChanged;

        public TransactionRecruiter Recruiter { get; }

        public IModelNotificationManager NotificationManager => this;

        public IActiveTransaction BeginTransaction(string name, TransactionPurpose purpose)
        {
            var transaction = new ActiveTransaction(this, _current.Value);
            _current.Value = transaction;
            return transaction;
        }

        public Task<IActiveTransaction> BeginTopLevelTransactionAsync(string name)
        {
            return Task.FromResult(BeginTransaction(name, TransactionPurpose.User));
        }

        public void AddObserver(Element element, IModelObserver observer)
        {
            lock (_observers)
            {
                _observers.Add(Tuple.Create(element, observer));
            }
        }

        public void RemoveObserver(Element element, IModelObserver observer)
        {
            lock (_observers)
            {
                _observers.Remove(Tuple.Create(element, observer));
            }
        }

        internal IDisposable AcquireModelLock()
        {
            Monitor.Enter(_modelLock);
            return new Releaser(() => Monitor.Exit(_modelLock));
        }

        internal void Enlist(TransactionItem item, Action undo)
        {
            ActiveTransaction transaction = _current.Value;
            if (transaction != null)
            {
                transaction.Add(item, undo);
            }
            else
            {
                Tell(new[] { item });
            }
        }

        private void Tell(IEnumerable<TransactionItem> items)
        {
            using (AcquireModelLock())
            {
                foreach (TransactionItem item in items)
                {
                    IModelObserver[] observers;
                    lock (_observers)
                    {
                        observers = _observers.Where(o => o.Item1 == item.Element).Select(o => o.Item2).ToArray();
                    }

                    foreach (IModelObserver observer in observers)
                    {
                        observer.ModelPropertyChanged(item.Element, item.PropertyName, item);
                    }

                    ModelChanged?.Invoke(item);
                }
            }
        }

        private sealed class ActiveTransaction : IActiveTransaction
        {
            private readonly TransactionManager _manager;
            private readonly ActiveTransaction _parent;
            private readonly List<TransactionItem> _items = new List<TransactionItem>();
            private readonly List<Action> _undoActions = new List<Action>();
            private bool _ended;

            public ActiveTransaction(TransactionManager manager, ActiveTransaction parent)
            {
                _manager = manager;
                _parent = parent;
            }

            public void Add(TransactionItem item, Action undo)
            {
                _items.Add(item);
                if (undo != null)
                {
                    _undoActions.Add(undo);
                }
            }

            public void Commit()
            {
                End();
                if (_parent != null)
                {
                    _parent._items.AddRange(_items);
                    _parent._undoActions.AddRange(_undoActions);
                }
                else
                {
                    _manager.Tell(_items);
                }
            }

            /// <summary>
            /// Commits; this model keeps no undo history to leave the change out of.
            /// </summary>
            public void CommitAndDiscardUnsafely()
            {
                Commit();
            }

            public Task CommitAsync()
            {
                Commit();
                return Task.CompletedTask;
            }

            public void Dispose()
            {
                if (!_ended)
                {
                    End();
                    for (int i = _undoActions.Count - 1; i >= 0; i--)
                    {
                        _undoActions[i]();
                    }
                }
            }

            private void End()
            {
                _ended = true;
                _manager._current.Value = _parent;
            }
        }

        private sealed class Releaser : IDisposable
        {
            private readonly Action _release;

            public Releaser(Action release)
            {
                _release = release;
            }

            public void Dispose()
            {
                _release();
            }
        }
    }

    public sealed class TransactionRecruiter
    {
        private readonly TransactionManager _manager;

        internal TransactionRecruiter(TransactionManager manager)
        {
            _manager = manager;
        }

        public void EnlistPropertyItem<T>(Element element, string propertyName, T oldValue, T newValue, Action<T, TransactionItemCallbackReason> callback, TransactionHints hints = TransactionHints.None)
        {
            _manager.Enlist(new TransactionItem(element, propertyName, oldValue, newValue), () => callback(oldValue, TransactionItemCallbackReason.Undo));
        }

        public void EnlistPropertyChanged(Element element, string propertyName)
        {
            _manager.Enlist(new TransactionItem(element, propertyName, null, null), null);
        }
    }

    /// <summary>
    /// Marks a static method that creates a definition of the named type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportDefinitionFactoryAttribute : Attribute
    {
        public ExportDefinitionFactoryAttribute(string name, string namespaceName = null)
        {
            DefinitionType = new BindingKeyword(name, namespaceName);
        }

        public BindingKeyword DefinitionType { get; }
    }

    public static class ValidationResultExtensions
    {
        public static bool IsValid(this ValidationResult validationResult)
        {
            return validationResult.IsValid();
        }
    }
}

namespace NationalInstruments.SourceModel.Persistence
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ParsableNamespaceSchemaAttribute : Attribute
    {
        public ParsableNamespaceSchemaAttribute(string namespaceName, string version)
        {
            NamespaceName = namespaceName;
            Version = version;
        }

        public string NamespaceName { get; }

        public string Version { get; }
    }

    public abstract class NamespaceSchema
    {
        protected NamespaceSchema(System.Reflection.Assembly assembly)
        {
            Assembly = assembly;
        }

        public System.Reflection.Assembly Assembly { get; }

        public Version Version { get; protected set; }

        public abstract string FeatureSetName { get; }

        public abstract string NamespaceName { get; }
    }

    /// <summary>
    /// Writes a property value as text and reads it back.
    /// </summary>
    public sealed class PropertySerializer
    {
        public PropertySerializer(Func<object, string> toText, Func<string, object> fromText)
        {
            ToText = toText;
            FromText = fromText;
        }

        public Func<object, string> ToText { get; }

        public Func<string, object> FromText { get; }
    }

    public static class PropertySerializers
    {
        public static readonly PropertySerializer StringSerializer = new PropertySerializer(value => (string)value, text => text);
    }

    /// <summary>
    /// Marks a static method that creates a definition for a saved element of this name.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class XmlParserFactoryMethodAttribute : Attribute
    {
        public XmlParserFactoryMethodAttribute(string elementName, string namespaceName)
        {
            ElementName = XName.Get(elementName, namespaceName);
        }

        public XName ElementName { get; }
    }
}
