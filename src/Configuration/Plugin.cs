using System;
using System.Xml.Serialization;

namespace LANDETRO.VSS.Configuration
{
    /// <summary>
    /// Defines plugin elements.
    /// </summary>
    [Serializable, XmlRoot("Plugin")]
    public class Plugin
    {
        private string assemblyName;
        private string builderObject;

        /// <summary>
        /// Gets or sets assembly name that is defined in one plugin element.
        /// </summary>
        [XmlElement]
        public string AssemblyName
        {
            get { return assemblyName; }
            set { assemblyName = value; }
        }

        /// <summary>
        /// Gets or sets container object that is defined in one plugin element.
        /// </summary>
        [XmlElement]
        public string BuilderObject
        {
            get { return builderObject; }
            set { builderObject = value; }
        }

        /// <summary>
        /// Parameterless constructor needed by serializer.
        /// </summary>
        public Plugin()
        {
            // Empty strings rather than null, so an element left out of the configuration reads as
            // empty.
            assemblyName = String.Empty;
            builderObject = String.Empty;
        }

        /// <summary>
        /// Builds initialized plugin object.
        /// </summary>
        public Plugin(string path, string builderObject)
        {
            // The path argument is stored as the assembly name.
            this.assemblyName = path;
            this.builderObject = builderObject;
        }
    }
}
