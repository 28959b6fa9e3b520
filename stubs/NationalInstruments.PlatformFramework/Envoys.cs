// Stand-in for the host application's platform framework: envoys, envoy services and the project,
// in their plainest working form. The project creates definitions through their factories, binds
// envoy services as their attributes say, opens documents through the registered document types,
// and saves its definitions to an XML file and loads them back. Not the host's code.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml.Linq;
using NationalInstruments.Composition;
using NationalInstruments.Core;
using NationalInstruments.DynamicProperties;
using NationalInstruments.Shell;
using NationalInstruments.SourceModel.Persistence;

namespace NationalInstruments.SourceModel.Envoys
{
    public sealed class QualifiedName
    {
        private readonly string[] _parts;

        public QualifiedName(params string[] parts)
        {
            _parts = parts;
        }

        public string Last => _parts.LastOrDefault();

        public override string ToString()
        {
            return string.Join("/", _parts);
        }
    }

    public sealed class EnvoyManager
    {
        internal EnvoyManager(Envoy referencingEnvoy)
        {
            ReferencingEnvoy = referencingEnvoy;
        }

        /// <summary>
        /// The envoy of the element that holds this one.
        /// </summary>
        public Envoy ReferencingEnvoy { get; }
    }

    /// <summary>
    /// Stands for one item of a project: its name, its model type, its definition and its services.
    /// </summary>
    public sealed class Envoy
    {
        internal Envoy(Project project, QualifiedName name, BindingKeyword modelDefinitionType, Envoy container)
        {
            Project = project;
            Name = name;
            ModelDefinitionType = modelDefinitionType;
            EnvoyManager = new EnvoyManager(container);
        }

        public Project Project { get; }

        public ICompositionHost Host => Project.Host;

        public QualifiedName Name { get; }

        public BindingKeyword ModelDefinitionType { get; }

        public Definition ReferenceDefinition { get; internal set; }

        public EnvoyManager EnvoyManager { get; }

        internal List<EnvoyService> Services { get; } = new List<EnvoyService>();

        /// <summary>
        /// Returns this envoy's service of type <typeparamref name="T"/>, creating it through a
        /// factory bound to this envoy the first time it is asked for.
        /// </summary>
        public T QueryService<T>()
            where T : class
        {
            T service = Services.OfType<T>().FirstOrDefault();
            if (service == null)
            {
                service = Project.CreateServices(this, serviceType => serviceType == typeof(T)).OfType<T>().FirstOrDefault();
            }

            return service;
        }
    }

    public abstract class EnvoyService
    {
        protected virtual void OnAttached(Envoy associatedEnvoy)
        {
        }

        protected virtual Task OnProjectCloseAsync(Envoy associatedEnvoy)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnModelSavedAsync(Envoy associatedEnvoy)
        {
            return Task.CompletedTask;
        }

        internal void Attach(Envoy envoy) => OnAttached(envoy);

        internal Task ProjectClosingAsync(Envoy envoy) => OnProjectCloseAsync(envoy);

        internal Task ModelSavedAsync(Envoy envoy) => OnModelSavedAsync(envoy);
    }

    public abstract class EnvoyServiceFactory
    {
        protected abstract EnvoyService CreateService();

        internal EnvoyService Create() => CreateService();
    }

    public abstract class ProjectEnvoyServiceFactory : EnvoyServiceFactory
    {
    }

    /// <summary>
    /// Initializes the definition of a new or loaded item of the model type its factory binds to.
    /// </summary>
    public interface IInitializeEnvoy
    {
        void InitializeProject();

        BindingKeyword InitializeItem(Envoy envoy, IList<BindingKeyword> addKeywords, IList<BindingKeyword> removeKeywords, bool newDefinition);

        void FinalizeInitialization(Envoy envoy, bool newDefinition);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportEnvoyServiceFactoryAttribute : Attribute
    {
        public ExportEnvoyServiceFactoryAttribute(Type serviceType = null)
        {
            ServiceType = serviceType;
        }

        public Type ServiceType { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BindsToModelDefinitionTypeAttribute : Attribute
    {
        public BindsToModelDefinitionTypeAttribute(string name, string namespaceName = null)
        {
            ModelDefinitionType = new BindingKeyword(name, namespaceName);
        }

        public BindingKeyword ModelDefinitionType { get; }
    }

    /// <summary>
    /// The project: its definitions, open documents, model transactions and file.
    /// </summary>
    public sealed class Project
    {
        private const string RootKeyword = "EnvoyManagerRootEnvoy";
        private static readonly XName ProjectElementName = "Project";
        private readonly CompositionHost _host;
        private readonly List<Envoy> _envoys = new List<Envoy>();
        private readonly List<Document> _documents = new List<Document>();

        public Project(CompositionHost host, string storagePath = null)
        {
            _host = host;
            StoragePath = storagePath;
            TransactionManager = new TransactionManager();
            TransactionManager.ModelChanged += TellDocuments;
            EnvoyManagerRootEnvoy = new Envoy(this, new QualifiedName(Path.GetFileNameWithoutExtension(ProjectFileName)), (BindingKeyword)RootKeyword, null);
        }

        public ICompositionHost Host => _host;

        public string StoragePath { get; private set; }

        public bool IsNewAndUnsaved { get; private set; } = true;

        public string ProjectFileName => StoragePath == null ? "Untitled Project" : Path.GetFileName(StoragePath);

        public TransactionManager TransactionManager { get; }

        public Envoy EnvoyManagerRootEnvoy { get; }

        public IReadOnlyList<Envoy> Envoys => _envoys;

        public IReadOnlyList<Document> Documents => _documents;

        /// <summary>
        /// Adds a new item of <paramref name="modelDefinitionType"/> whose definition comes from the
        /// factory of <paramref name="definitionType"/>, or of the type its initializer names.
        /// </summary>
        public Envoy CreateDefinition(BindingKeyword definitionType, BindingKeyword modelDefinitionType, string name)
        {
            return AddItem(name, modelDefinitionType, true, keyword => Invoke<ExportDefinitionFactoryAttribute>(a => a.DefinitionType.Equals(keyword), modelDefinitionType), definitionType);
        }

        /// <summary>
        /// Opens the document of the registered document type for the envoy's model type.
        /// </summary>
        public Document OpenDocument(Envoy envoy)
        {
            Type documentTypeType = _host.Types.FirstOrDefault(t => t.GetCustomAttributes<ExportDocumentTypeAttribute>().Any(a => a.ModelDefinitionType.Equals(envoy.ModelDefinitionType)));
            if (documentTypeType == null)
            {
                throw new InvalidOperationException("No document type is registered for " + envoy.ModelDefinitionType);
            }

            var documentType = (IDocumentType)Activator.CreateInstance(documentTypeType, true);
            System.ComponentModel.Composition.AttributedModelServices.SatisfyImportsOnce(_host.Container, documentType);
            Document document = documentType.CreateDocument(documentType.SelectAlternateEnvoyForDocument(envoy));
            document.Attach(envoy, () => _documents.Remove(document));
            _documents.Add(document);
            return document;
        }

        /// <summary>
        /// Writes every definition with its exposed properties, then tells the envoy services.
        /// </summary>
        public async Task SaveAsync(string storagePath)
        {
            var root = new XElement(ProjectElementName);
            foreach (Envoy envoy in _envoys)
            {
                Definition definition = envoy.ReferenceDefinition;
                var element = new XElement(definition.XmlElementName, new XAttribute("Name", envoy.Name.Last), new XAttribute("ModelDefinitionType", envoy.ModelDefinitionType.ToString()));
                foreach (PropertySymbol symbol in Element.GetExposedProperties(definition.GetType()))
                {
                    string text = symbol.Serializer.ToText(symbol.Getter(definition));
                    if (text != null)
                    {
                        element.Add(new XElement(definition.XmlElementName.Namespace + symbol.Name, text));
                    }
                }

                root.Add(element);
            }

            root.Save(storagePath);
            StoragePath = storagePath;
            IsNewAndUnsaved = false;
            foreach (Envoy envoy in AllEnvoys())
            {
                foreach (EnvoyService service in envoy.Services.ToArray())
                {
                    await service.ModelSavedAsync(envoy);
                }
            }
        }

        /// <summary>
        /// Reads a saved project: each element is made by its parser factory and gets its saved
        /// properties back.
        /// </summary>
        public static Project Load(CompositionHost host, string storagePath)
        {
            var project = new Project(host, storagePath) { IsNewAndUnsaved = false };
            foreach (XElement element in XElement.Load(storagePath).Elements())
            {
                var modelDefinitionType = (BindingKeyword)(string)element.Attribute("ModelDefinitionType");
                Envoy envoy = project.AddItem((string)element.Attribute("Name"), modelDefinitionType, false, keyword => project.Invoke<XmlParserFactoryMethodAttribute>(a => a.ElementName == element.Name, modelDefinitionType), default(BindingKeyword));
                Definition definition = envoy.ReferenceDefinition;
                foreach (PropertySymbol symbol in Element.GetExposedProperties(definition.GetType()))
                {
                    XElement value = element.Element(element.Name.Namespace + symbol.Name);
                    symbol.Setter(definition, value == null ? symbol.DefaultValue : symbol.Serializer.FromText(value.Value));
                }
            }

            return project;
        }

        /// <summary>
        /// Closes the open documents, then tells the envoy services that the project closes.
        /// </summary>
        public async Task CloseAsync()
        {
            foreach (Document document in _documents.ToArray())
            {
                document.Close();
            }

            foreach (Envoy envoy in AllEnvoys())
            {
                foreach (EnvoyService service in envoy.Services.ToArray())
                {
                    await service.ProjectClosingAsync(envoy);
                }
            }
        }

        internal IEnumerable<EnvoyService> CreateServices(Envoy envoy, Func<Type, bool> serviceTypeFilter)
        {
            List<EnvoyService> services = MakeServices(envoy.ModelDefinitionType, serviceTypeFilter);
            envoy.Services.AddRange(services);
            foreach (EnvoyService service in services)
            {
                service.Attach(envoy);
            }

            return services;
        }

        /// <summary>
        /// Makes a service from each exported factory bound to the keyword, by model type or by
        /// keyword, whose service type passes the filter.
        /// </summary>
        private List<EnvoyService> MakeServices(BindingKeyword keyword, Func<Type, bool> serviceTypeFilter)
        {
            var services = new List<EnvoyService>();
            foreach (Type factoryType in _host.Types.Where(t => typeof(EnvoyServiceFactory).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var export = factoryType.GetCustomAttribute<ExportEnvoyServiceFactoryAttribute>();
                bool binds = factoryType.GetCustomAttributes<BindsToModelDefinitionTypeAttribute>().Any(a => a.ModelDefinitionType.Equals(keyword))
                    || factoryType.GetCustomAttributes<BindsToKeywordAttribute>().Any(a => a.Keyword.Equals(keyword));
                if (export != null && binds && serviceTypeFilter(export.ServiceType))
                {
                    services.Add(((EnvoyServiceFactory)Activator.CreateInstance(factoryType, true)).Create());
                }
            }

            return services;
        }

        private Envoy AddItem(string name, BindingKeyword modelDefinitionType, bool newDefinition, Func<BindingKeyword, Definition> createDefinition, BindingKeyword definitionType)
        {
            var envoy = new Envoy(this, new QualifiedName(EnvoyManagerRootEnvoy.Name.Last, name), modelDefinitionType, EnvoyManagerRootEnvoy);
            List<EnvoyService> services = MakeServices(modelDefinitionType, serviceType => true);
            IInitializeEnvoy[] initializers = services.OfType<IInitializeEnvoy>().ToArray();
            foreach (IInitializeEnvoy initializer in initializers)
            {
                initializer.InitializeProject();
                definitionType = initializer.InitializeItem(envoy, new List<BindingKeyword>(), new List<BindingKeyword>(), newDefinition);
            }

            Definition definition = createDefinition(definitionType);
            definition.ReferencingEnvoy = envoy;
            envoy.ReferenceDefinition = definition;
            _envoys.Add(envoy);
            foreach (IInitializeEnvoy initializer in initializers)
            {
                initializer.FinalizeInitialization(envoy, newDefinition);
            }

            envoy.Services.AddRange(services);
            foreach (EnvoyService service in services)
            {
                service.Attach(envoy);
            }

            return envoy;
        }

        /// <summary>
        /// Calls the definition type's static factory method that carries a matching attribute.
        /// </summary>
        private Definition Invoke<TAttribute>(Func<TAttribute, bool> matches, BindingKeyword modelDefinitionType)
            where TAttribute : Attribute
        {
            MethodInfo factory = _host.Types
                .Where(t => typeof(Definition).IsAssignableFrom(t))
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.GetCustomAttributes<TAttribute>().Any(matches));
            if (factory == null)
            {
                throw new InvalidOperationException("No definition factory is registered for " + modelDefinitionType);
            }

            return (Definition)factory.Invoke(null, new object[] { new ElementCreateInfo(this, modelDefinitionType) });
        }

        private IEnumerable<Envoy> AllEnvoys()
        {
            return new[] { EnvoyManagerRootEnvoy }.Concat(_envoys).ToArray();
        }

        private void TellDocuments(TransactionItem item)
        {
            foreach (Document document in _documents.ToArray())
            {
                if (document.Definition == item.Element)
                {
                    document.ModelPropertyChanged(item.Element, item.PropertyName, item);
                }
            }
        }
    }
}

namespace NationalInstruments.SourceModel.Envoys.Definitions
{
    /// <summary>
    /// Asks that the factory's services are bound when an item is loaded as well as when it is made;
    /// this stand-in binds them in both cases.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BindOnLoadedAttribute : Attribute
    {
    }
}
