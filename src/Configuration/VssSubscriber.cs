using System;
using System.Runtime.Remoting;
using System.Xml.Serialization;

namespace LANDETRO.VSS.Configuration
{
    /// <summary>
    /// This is a DTO class (data transfer object)
    /// that holds the VSS Subscriber information from the
    /// configuration settings
    /// </summary>
    [Serializable]
    public class VssSubscriber
    {
        private string url;
        private string serviceName;
        private bool enabled;

        /// <summary>
        /// The URL of the VSS subscriber
        /// </summary>
        public string URL
        {
            get { return url; }
            set { url = value; }
        }

        /// <summary>
        /// Service name of the VSS subscriber
        /// </summary>
        public string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; }
        }

        /// <summary>
        /// Enables and disables the VSS Subscriber
        /// </summary>
		[XmlAttribute]
        public bool Enabled
        {
            get { return enabled; }
            set { enabled = value; }
        }

        /// <summary>
        /// Outputs the Well Known Client
        /// </summary>
		[XmlIgnore]
        public WellKnownClientTypeEntry WellKnownClientEntry
        {
            get
            {
                // The entry is rebuilt from the current URL on every read, so a URL changed after
                // a read is not reflected in an entry already handed out.
                return new WellKnownClientTypeEntry("LANDETRO.VSS.VssWriterSubscriber", "LANDETRO.VSS", url);
            }
        }

        /// <summary>
        /// Parameterless constructor needed by serializer
        /// </summary>
        public VssSubscriber()
        {
            // Serializer defaults: a subscriber missing from the configuration stays disabled,
            // with an empty URL and the placeholder service name.
            url = string.Empty;
            serviceName = "Dummy";
            enabled = false;
        }

        /// <summary>
        /// Default constructor for VSS Subscriber
        /// </summary>
        public VssSubscriber(string url, string serviceName, bool enabled)
        {
            // Values are stored as given; null is not replaced with the serializer defaults.
            this.url = url;
            this.serviceName = serviceName;
            this.enabled = enabled;
        }
    }
}
