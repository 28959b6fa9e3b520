namespace NationalInstruments.InstrumentFramework.LvDllDocument.SourceModel
{
    /// <remark/>
    [global::System.Serializable()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("xsd", "4.8.3928.0")]
    [global::System.Xml.Serialization.XmlTypeAttribute(Namespace="http://www.ni.com/InstrumentStudio/GPluginMetadata")]
    public enum SupportedPanelSizes {
        
        /// <remark/>
        Large,
        
        /// <remark/>
        Small,
        
        /// <remark/>
        LargeAndSmall,
    }
}
