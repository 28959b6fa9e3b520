using System;
using NationalInstruments.Composition;
using System.Collections.Generic;
using System.ComponentModel;
using System.CodeDom.Compiler;
using NationalInstruments.Core;
using NationalInstruments.Core.IO;
using System.Diagnostics;
using System.IO;
using NationalInstruments.InstrumentFramework.LvDllDocument.Resources;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Reflection;
using System.Globalization;

namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    [GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://www.ni.com/InstrumentStudio/GPluginMetadata")]
    [XmlRootAttribute(Namespace = "http://www.ni.com/InstrumentStudio/GPluginMetadata", IsNullable = false)]
    public class GPluginMetadata
    {
        private PluginData[] pluginsField;

        private static Lazy<XmlSerializer> GPluginMetadataSerializer { get; } = new Lazy<XmlSerializer>(() => new XmlSerializer(typeof(GPluginMetadata)));

        [XmlArrayItem(IsNullable = false)] public PluginData[] Plugins { get => this.pluginsField; set => this.pluginsField = value; }

        #region Deserialization
        /// <summary>
        /// Loads a metadata file into a new <see cref="GPluginMetadata"/>
        /// </summary>
        /// <param name="path">The path to the metadata file.</param>
        /// <param name="errorMessages">If any errors were encountered while loading the metadata file, this list will contain details about the errors. An empty list indicates success.</param>
        /// <returns>The created <see cref="GPluginMetadata"/> or null if the file couldn't be loaded.</returns>
        public static GPluginMetadata LoadMetadata(string path, out List<string> errorMessages)
        {
            GPluginMetadata pluginMetadata = null;
            List<string> errorMessagesLocal = new List<string>();
            XmlSchema schema;
            using (Stream metadataStream = typeof(GPluginMetadata).Assembly.GetManifestResourceStream("NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel.GPluginMetadata.xsd"))
            {
                using (StreamReader reader = new StreamReader(metadataStream))
                {
                    schema = XmlSchema.Read(reader, SchemaValidationCallback);
                }
            }
            XmlReaderSettings readerSettings = new XmlReaderSettings();
            readerSettings.Schemas.Add(schema);
            readerSettings.CloseInput = false;
            readerSettings.ValidationType = ValidationType.Schema;
            readerSettings.ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings | XmlSchemaValidationFlags.ProcessIdentityConstraints;
            readerSettings.ValidationEventHandler += (sender, args) =>
            {
                string errorMessage = string.Format(CultureInfo.CurrentCulture, Strings.XmlSchemaValidationErrorFormat,
                    path, args.Exception.LineNumber, args.Exception.LinePosition, args.Message);
                errorMessagesLocal.Add(errorMessage);
            };

            try
            {
                using (Stream stream = LongPathFile.Open(path, FileMode.Open, FileAccess.Read))
                {
                    using (XmlReader reader = XmlReader.Create(stream, readerSettings))
                    {
                        pluginMetadata = (GPluginMetadata)GPluginMetadataSerializer.Value.Deserialize(reader);
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                if (errorMessagesLocal.Count == 0)
                {
                    errorMessagesLocal.Add(e.Message);
                    if (e.InnerException != null && !string.IsNullOrEmpty(e.InnerException.Message))
                        errorMessagesLocal.Add(e.InnerException.Message);
                }
            }
            catch (Exception e) when (e.IsStorageException())
            {
                errorMessagesLocal.Add(e.Message);
            }

            errorMessages = errorMessagesLocal;

            if (errorMessages.Count > 0)
            {
                pluginMetadata = null;
            }
            pluginMetadata?.ConvertRelativePathsToAbsolute(path);

            return pluginMetadata;
        }


        private static void SchemaValidationCallback(object sender, ValidationEventArgs args)
        {
            // Note that during LoadMetadata, we have read the schema file contents
            // into memory prior to adding it to the XmlReaderSettings that are used for parsing.
            // If this schema file cannot find the xml.xsd schema file, the callback will be signaled here.
            // All other schema errors will be detected by the main reader.
            Log.Assert(0u, false, "Error occurred reading schema for GPluginMetadata: " + args.Message);
        }

        /// <summary>
        /// Converts non-rooted, relative paths in metadata to absolute paths.
        /// </summary>
        /// <remarks>
        /// At registration time we want all the paths to be absolute since this metadata file may be distributed to any user on any machine and we don't
        /// want to rely on the curent app directory being something set up in a particular way.
        /// </remarks>
        /// <param name="metadataFilePath">The absolute path to current metadata file we're about to register.</param>
        private void ConvertRelativePathsToAbsolute(string metadataFilePath)
        {
            // Start with the base directory.
            string baseDirectory = LongPath.GetDirectoryName(metadataFilePath);

            // If this metadata file lives in a directory that is a culture code, then our base directory is actually
            // one level higher. This can happen if our build process separates out our metadata files per-language
            // and puts them in a culture named directory within our bin directory. We don't believe MEF does this for 
            // us. This, in turn, allows us to take our relative paths and overlay them properly with our relative
            // resource files meant for the language users currently have set in the user interface.
            if (LocalizationHelpers.IsCultureDirectory(baseDirectory))
            {
                baseDirectory = LongPath.GetDirectoryName(baseDirectory);
            }

            foreach (var plugin in Plugins)
            {
                plugin.VIPath = ConvertRelativePathToAbsoluteIfNeeded(plugin.VIPath, baseDirectory);
                plugin.ProjectPath = ConvertRelativePathToAbsoluteIfNeeded(plugin.ProjectPath, baseDirectory);
            }
        }

        private static string ConvertRelativePathToAbsoluteIfNeeded(string path, string baseDirectory)
        {
            if (string.IsNullOrEmpty(path) == false && !LongPath.IsPathRooted(path) && !LongPath.IsPathFullyQualified(path))
            {
                return LongPath.Combine(baseDirectory, path);
            }
            
            return path;
        }
        #endregion
    }

    [GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [SerializableAttribute()]
    [DebuggerStepThroughAttribute()]
    [DesignerCategoryAttribute("code")]
    [XmlTypeAttribute(Namespace = "http://www.ni.com/InstrumentStudio/GPluginMetadata")]
    public class PluginData : IDynamicCompositionExportMetadata
    {
        private string uniqueNameField;
        private string displayNameField;
        private SupportedPanelSizes supportedPanelSizesField;
        private string groupNameField;
        private string panelTypeField;
        private string vIPathField;
        private string projectPathField;
        private bool debuggingEnabledField;
        private bool reentrantExecutionEnabledField;
        private ApplicationContext applicationContextField;

        [XmlIgnore]
        private static Lazy<XmlSerializer> PluginDataSerializer { get; } = new Lazy<XmlSerializer>(() => new XmlSerializer(typeof(PluginData)));

        /// <summary>
        /// The ProviderId to associate with this IDynamicCompositionExportMetadata
        /// </summary>
        public const string ProviderId = "GPluginData";

        /// <summary>
        /// Creates a new <see cref="PluginData"/>
        /// </summary>
        public PluginData()
        {
            this.debuggingEnabledField = false;
            this.reentrantExecutionEnabledField = true;
        }

        [XmlIgnore] private Dictionary<string, object> _metadata;

        [XmlAttribute()] public string UniqueName { get => this.uniqueNameField; set => this.uniqueNameField = value; }

        [XmlAttribute()] public string DisplayName { get => this.displayNameField; set => this.displayNameField = value; }

        [XmlAttribute()] public SupportedPanelSizes SupportedPanelSizes { get => this.supportedPanelSizesField; set => this.supportedPanelSizesField = value; }

        [XmlAttribute()] public string GroupName { get => this.groupNameField; set => this.groupNameField = value; }

        [XmlAttribute()] public string PanelType { get => this.panelTypeField; set => this.panelTypeField = value; }

        [XmlAttribute()] public string VIPath { get => this.vIPathField; set => this.vIPathField = value; }

        [XmlAttribute()] public string ProjectPath { get => this.projectPathField; set => this.projectPathField = value; }

        [XmlAttribute(), DefaultValue(false)] public bool DebuggingEnabled { get => this.debuggingEnabledField; set => this.debuggingEnabledField = value; }

        [XmlAttribute(), DefaultValue(true)] public bool ReentrantExecutionEnabled { get => this.reentrantExecutionEnabledField; set => this.reentrantExecutionEnabledField = value; }

        [XmlAttribute()] public ApplicationContext ApplicationContext { get => this.applicationContextField; set => this.applicationContextField = value; }

        [XmlIgnore] string IDynamicCompositionExportMetadata.ProviderId => ProviderId;

        [XmlIgnore]
        public string ExportType
        {
            get { return typeof(PluginData).FullName; }
        }

        [XmlIgnore]
        public Dictionary<string, object> Metadata
        {
            get
            {
                if (this._metadata is null)
                {
                    this.CreateRegistrationMetadata();
                }
                return this._metadata;
            }
        }

        /// <summary>
        /// Creates the metadata needed for each IDynamicCompositionExportMetadata
        /// </summary>
        public void CreateRegistrationMetadata()
        {
            string serializedData;

            using (StringWriter writer = new StringWriter())
            {
                PluginDataSerializer.Value.Serialize(writer, this);
                serializedData = writer.ToString();
            }

            _metadata = new Dictionary<string, object>();
            _metadata.Add("ExportTypeIdentity", this.ExportType);
            _metadata.Add("PluginData", serializedData);
        }

        internal static PluginData CreateFromMetadata(IDictionary<string, object> metadata)
        {
            PluginData returnedPluginData;

            if (metadata.TryGetValue("PluginData", out object pluginData))
            {
                using (StringReader stringReader = new StringReader((string)pluginData))
                {
                    returnedPluginData = (PluginData)PluginDataSerializer.Value.Deserialize(stringReader);
                }
            }
            else
            {
                Log.Assert(0u, false, "Unexpected missing metadata in PluginData.CreateFromMetadata. Do you have a pre-release version of the metadata cached that isn't compatible? If so, delete your cache file or re-save your gplugindata files.");
                return null;
            }

            return returnedPluginData;
        }
    }
}
