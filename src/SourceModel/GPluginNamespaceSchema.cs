using NationalInstruments.DynamicProperties;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using NationalInstruments.SourceModel.Persistence;
using System;
using System.ComponentModel.Composition;
using System.Reflection;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <summary>
    /// Declares the persisted XML namespace of elements in the source model
    /// </summary>
    [ParsableNamespaceSchema(GPluginNamespaceSchema.ParsableNamespaceName, GPluginNamespaceSchema.CurrentVersionAsString)]
    [PartCreationPolicy(CreationPolicy.Shared)]
    public sealed class GPluginNamespaceSchema : NamespaceSchema
    {
        /// <summary>
        /// The namespace for XML elements supported by this NamespaceSchema
        /// </summary>
        public const string ParsableNamespaceName = "http://www.ni.com/InstrumentFramework/LvDllDocument/SourceModel/LvDllDocument";
        /// <summary>
        /// The current version of this namespace as a string
        /// </summary>
        public const string CurrentVersionAsString = "1.0.0d0";
        /// <summary>
        /// Initializes a new instance of the <see cref="GPluginNamespaceSchema"/> class
        /// </summary>
        public GPluginNamespaceSchema() : base(Assembly.GetExecutingAssembly())
        {
            // The parsed version has to match the version string in the ParsableNamespaceSchema
            // attribute, since both come from the same constant.
            Version = VersionExtensions.Parse(CurrentVersionAsString);
        }
        /// <inheritdoc />
        public override string FeatureSetName
        {
            get { return Strings.FeatureSetName; }
        }
        /// <inheritdoc />
        public override string NamespaceName
        {
            // Must match the namespace used in the GPluginDefinition XML element names, or saved
            // definitions would not be parsed by this schema.
            get { return ParsableNamespaceName; }
        }
    }
}
