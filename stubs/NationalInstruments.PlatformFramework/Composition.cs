// Stand-in for the host application's platform framework: composition. CompositionHost is the
// host's part in its plainest form: a MEF container over the given assemblies and this one, fed
// with the exports that dynamic compositions make from the files of the plug-ins folder. Not the
// host's code.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using System.IO;
using System.Linq;
using System.Reflection;
using NationalInstruments.InstrumentFramework.HostedContent;

namespace NationalInstruments.Composition
{
    public interface ICompositionHost
    {
        T GetSharedExportedValue<T>();

        void BeginInvoke(Action action, string description);
    }

    public interface IDynamicCompositionHost
    {
        void AddDynamicCompositionCacheExport(string compositionName, string filePath, string providerId, string exportType, IDictionary<string, object> metadata);
    }

    public interface IDynamicCompositionExportMetadata
    {
        string ProviderId { get; }
    }

    /// <summary>
    /// Turns files of the extensions named by <see cref="ExportDynamicCompositionAttribute"/> into exports.
    /// </summary>
    public abstract class DynamicComposition
    {
        public abstract IEnumerable<Export> UpdateMetadata(string filePath, ICompositionHost compositionHost, IDynamicCompositionHost dynamicHost);

        public abstract object GetExportCreator(string filePath, string providerId, IDictionary<string, object> metadata, ICompositionHost host);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ExportDynamicCompositionAttribute : Attribute
    {
        public ExportDynamicCompositionAttribute(Type compositionType, string[] fileExtensions)
        {
            CompositionType = compositionType;
            FileExtensions = fileExtensions;
        }

        public Type CompositionType { get; }

        public string[] FileExtensions { get; }
    }

    /// <summary>
    /// The host: composes the given assemblies and this one, with the plug-ins folder as the host's
    /// plug-ins folder for dynamic compositions and LV plug-in DLLs.
    /// </summary>
    public sealed class CompositionHost : ICompositionHost, IDynamicCompositionHost, IDisposable
    {
        private readonly DynamicExportProvider _dynamicExports = new DynamicExportProvider();

        public CompositionHost(string pluginsDirectory, params Assembly[] assemblies)
        {
            HostedApplicationsUtility.LabviewPluginsDirectory = pluginsDirectory;
            Types = assemblies.Concat(new[] { typeof(CompositionHost).Assembly }).Distinct().SelectMany(LoadableTypes).ToArray();
            Container = new CompositionContainer(new TypeCatalog(Types.Where(IsPart)), _dynamicExports);
            Container.ComposeExportedValue<ICompositionHost>(this);

            foreach (Type type in Types)
            {
                var attribute = type.GetCustomAttribute<ExportDynamicCompositionAttribute>();
                if (attribute == null || !Directory.Exists(pluginsDirectory))
                {
                    continue;
                }

                var composition = (DynamicComposition)Activator.CreateInstance(attribute.CompositionType, true);
                foreach (string file in Directory.GetFiles(pluginsDirectory).OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (attribute.FileExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    {
                        _dynamicExports.Exports.AddRange(composition.UpdateMetadata(file, this, this));
                    }
                }
            }
        }

        /// <summary>
        /// The types of the composed assemblies that load here.
        /// </summary>
        public IReadOnlyList<Type> Types { get; }

        public CompositionContainer Container { get; }

        public T GetSharedExportedValue<T>()
        {
            return Container.GetExportedValue<T>();
        }

        public IEnumerable<T> GetSharedExportedValues<T>()
        {
            return Container.GetExportedValues<T>();
        }

        /// <summary>
        /// Runs the action at once, on the calling thread.
        /// </summary>
        public void BeginInvoke(Action action, string description)
        {
            action();
        }

        /// <summary>
        /// This host keeps no cache between runs: every start reads the files again.
        /// </summary>
        public void AddDynamicCompositionCacheExport(string compositionName, string filePath, string providerId, string exportType, IDictionary<string, object> metadata)
        {
        }

        public void Dispose()
        {
            Container.Dispose();
        }

        /// <summary>
        /// Types that derive from user interface types this runtime lacks are left out.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException exception)
            {
                types = exception.Types;
            }

            return types.Where(type => type != null && SetsUp(type));
        }

        private static bool SetsUp(Type type)
        {
            try
            {
                // Asking whether it implements an interface sets the type up with its base types.
                typeof(IDisposable).IsAssignableFrom(type);
                return true;
            }
            catch (Exception exception) when (exception is TypeLoadException || exception is FileNotFoundException)
            {
                return false;
            }
        }

        /// <summary>
        /// Parts are the types exported as a whole; members of other types are not searched for
        /// exports, since this runtime cannot read the members that name user interface types.
        /// </summary>
        private static bool IsPart(Type type)
        {
            return type.IsDefined(typeof(ExportAttribute), false) || type.IsDefined(typeof(InheritedExportAttribute), true);
        }

        private sealed class DynamicExportProvider : ExportProvider
        {
            public List<Export> Exports { get; } = new List<Export>();

            protected override IEnumerable<Export> GetExportsCore(ImportDefinition definition, AtomicComposition atomicComposition)
            {
                return Exports.Where(export => definition.IsConstraintSatisfiedBy(export.Definition)).ToList();
            }
        }
    }
}
