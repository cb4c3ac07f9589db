/*
 * Models the settings of a VSS writer: its components with their include files, its exclude files,
 * its restore method and its plugins and subscribers. ComponentCollection merges components by
 * name without regard to case, appending a later duplicate's files to the first stored entry.
 * VssWriterConfig is the XML root element "VssWriterSettings"; its constructor supplies a default
 * name and id and leaves the lists null until deserialization or a caller fills them. IncludeFile
 * normalizes a path only through its setter, so constructors keep a path exactly as given.
 */
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Diagnostics;
using ML.Remoting;
namespace LANDETRO.VSS.Configuration
{
    /// <summary>
    /// Component are logical or physical entities that contain files or data
    /// queue object and support backup and restore. 
    /// </summary>
    [Serializable]
    public sealed class ComponentCollection
    {
        private const string CATEGORY = "VssWriterComponents";
        

        /// <summary>
        /// Created empty by the constructor and handed out directly by Components, so changes made
        /// through that property skip the merging that Add performs.
        /// </summary>
        private List<Component> components;

        public List<Component> Components
        {
            get { return components; }
        }
        /// <summary>
        /// Initializes a new instance of the
        /// ComponentCollection class.
        /// </summary>
        public ComponentCollection()
        {
            this.components = new List<Component>();
        }

        /// <summary>
        /// Adds a component, or adds its files to an existing component of the same name.
        /// </summary>
        /// <param name="component"></param>
        public void Add(Component component)
        {
            // A null list makes Add log under CATEGORY and drop the component instead of throwing.
            if (this.components == null)
            {
                Trace.WriteLine("No components are specified.", CATEGORY);
                return;
            }
            bool exists = false;
            // The search stops at the first name match, so at most one stored entry takes the new
            // files; for example "Data" and "DATA" merge into a single component.
            foreach (Component c in this.components)
            {
                //update component on existing
                if (string.Compare(c.Name, component.Name, StringComparison.InvariantCultureIgnoreCase) == 0)
                {
                    exists = true;
                    // A duplicate with no files merges nothing, and its other settings are
                    // discarded, because the stored entry is kept as it is.
                    if (component.Files == null)
                        break;
                    //update existing component, just add file.
                    c.Files.AddRange(component.Files);
                    break;
                }
            }
            // A new name is appended, keeping insertion order of first occurrence, with a file
            // list of its own so that a later merge leaves the caller's list as it is.
            if (!exists)
            {
                // A null file list is stored as null.
                if (component.Files != null)
                    component.Files = new List<IncludeFile>(component.Files);
                this.components.Add(component);
            }
            
        }

        /// <summary>
        /// Each element goes through Add in order, so duplicates inside the range merge as well; a
        /// null range throws when the foreach starts.
        /// </summary>
        public void AddRange(List<Component> range)
        {
            foreach (Component component in range)
            {
                Add(component);
            }
        }

        /// <summary>
        /// Empties the list but keeps the same instance, so any reference obtained from Components
        /// also sees it empty.
        /// </summary>
        public void Clear()
        {
            this.components.Clear();
        }
    }

    /// <summary>
    /// By default, Vss handles restore of files, but you can use your own restore method. 
    /// This makes sense when certain files/applications need to change before and after copying (such as a service)
    /// </summary>
    [Serializable]
    public struct RestoreMethod
    {
        // Fields
        private VSS_RESTOREMETHOD restoreOperationMethod;
        private string serviceName;
        private VSS_WRITERRESTORE useWriter;
        private bool rebootRequired;

        // Properties

        public VSS_RESTOREMETHOD RestoreOperationMethod
        {
            get { return restoreOperationMethod; }
            set { restoreOperationMethod = value; }
        }

        public string ServiceName
        {
            get { return serviceName; }
            set { serviceName = value; }
        }

        public VSS_WRITERRESTORE UseWriter
        {
            get { return useWriter; }
            set { useWriter = value; }
        }

        /// <summary>
        /// Gets or sets whether a reboot is required or not
        /// </summary>
        public bool RebootRequired
        {
            get { return rebootRequired; }
            set { rebootRequired = value; }
        }
        // Methods
        public RestoreMethod(VSS_RESTOREMETHOD restoreMethod)
        {
            this.restoreOperationMethod = restoreMethod;
            this.serviceName = null;
            // This constructor picks VSS_WRE_IF_REPLACE_FAILS, while a default struct value, such
            // as new RestoreMethod(), leaves UseWriter at the enum's zero value.
            this.useWriter = VSS_WRITERRESTORE.VSS_WRE_IF_REPLACE_FAILS;
            this.rebootRequired = false;
        }

        public RestoreMethod(VSS_RESTOREMETHOD restoreMethod, VSS_WRITERRESTORE useWriter)
        {
            this.restoreOperationMethod = restoreMethod;
            this.serviceName = null;
            this.useWriter = useWriter;
            this.rebootRequired = false;
        }

        public override string ToString()
        {
            // Returns fixed text, not the field values, so logged instances show none of their
            // settings.
            return "RestoreMethod";
        }

    }

    [Serializable]
    public struct IncludeFile
    {
        // Fields
        private string groupName;
        private string path;
        private string filename;
        private bool includeSubdirectories;
        private uint backupTypeMask;


        // Properties

        /// <summary>
        /// use the component name if this is blank.
        /// </summary>
        public string GroupName
        {
            get { return groupName; }
            set { groupName = value; }
        }

        public string Path
        {
            get { return path; }
            // Resolves against the current working directory, so a relative value such as "data"
            // becomes absolute; Path.GetFullPath throws on a null, empty or malformed value.
            set { path = System.IO.Path.GetFullPath(value); }
        }

        public string Filename
        {
            get { return filename; }
            set { filename = value; }
        }

        /// <summary>
        /// indicates that all directories in this Path is to be backed up.
        /// </summary>
        public bool IncludeSubdirectories
        {
            get { return includeSubdirectories; }
            set { includeSubdirectories = value; }
        }

        /// <summary>
        /// Gets/Sets the backup type mask of this include
        /// file.
        /// </summary>
        public uint BackupTypeMask
        {
            get { return backupTypeMask; }
            set { backupTypeMask = value; }
        }
        // Methods
        public IncludeFile(string groupName, string path, string filename, bool includeSubdirectories)
        {
            this.groupName = groupName;
            // Stored without GetFullPath, so a path given here can stay relative, unlike one
            // assigned through the Path property.
            this.path = path;
            this.filename = filename;
            this.includeSubdirectories = includeSubdirectories;
            // The default mask combines both flags; the five-argument constructor stores the
            // caller's mask unchanged.
            this.backupTypeMask = (uint)(VSS_FILE_SPEC_BACKUP_TYPE.VSS_FSBT_ALL_BACKUP_REQUIRED |
                VSS_FILE_SPEC_BACKUP_TYPE.VSS_FSBT_ALL_SNAPSHOT_REQUIRED);
        }

        public IncludeFile(string groupName, string path, string filename, bool includeSubdirectories, uint backupTypeMask)
        {
            this.groupName = groupName;
            this.path = path;
            this.filename = filename;
            this.includeSubdirectories = includeSubdirectories;
            this.backupTypeMask = backupTypeMask;
        }
    }

    [Serializable]
    public sealed class VssIdentifyMetadata
    {
        public static readonly VssIdentifyMetadata Empty;

        private List<ExcludeFile> excludeFiles;
        private List<Component> components;


        static VssIdentifyMetadata()
        {
            // Empty is built with null for both lists rather than empty lists; it is one shared
            // instance with public setters, so assigning its lists affects every user of Empty.
            VssIdentifyMetadata.Empty = new VssIdentifyMetadata(null, null);
        }

        public VssIdentifyMetadata()
        {
            // Only this constructor starts both lists empty; the other constructors leave at least
            // one list null unless a list is passed.
            this.components = new List<Component>();
            this.excludeFiles = new List<ExcludeFile>();
        }

        public VssIdentifyMetadata(List<ExcludeFile> excludes)
        {
            this.excludeFiles = excludes;
            this.components = null;
        }

        public VssIdentifyMetadata(List<Component> components)
        {
            this.excludeFiles = null;
            this.components = components;
        }

        public VssIdentifyMetadata(List<ExcludeFile> excludes, List<Component> components)
        {
            this.excludeFiles = excludes;
            this.components = components;
        }

        // Properties
        public List<ExcludeFile> ExcludeFiles
        {
            get { return excludeFiles; }
            set { excludeFiles = value; }
        }

        public List<Component> Components
        {
            get { return components; }
            set { components = value; }
        }        
    }

    [Serializable]
    [System.Xml.Serialization.XmlRoot("VssWriterSettings")]
    public class VssWriterConfig
    {
        private const string DEFAULT_GUID = "285096B7-854B-40fb-82F3-47AC44C30FAB";

        private string writerName;
        private Guid writerId;

        private List<Plugin> plugins;
        private List<VssSubscriber> subscribers;
        private RestoreMethod restoreMethod;

        private List<ExcludeFile> excludeFiles;
        private List<Component> components;

        [System.Xml.Serialization.XmlElement("Name")]
        public string WriterName
        {
            get { return writerName; }
            set { writerName = value; }
        }
        [System.Xml.Serialization.XmlElement("Id")]
        public Guid WriterId
        {
            get { return writerId; }
            set { writerId = value; }
        }

        /// <summary>
        /// With IsNullable set, XmlSerializer writes a null list as an element marked xsi:nil
        /// instead of omitting it; ExcludeFiles and Components lack the setting, so a null value
        /// there is left out of the XML.
        /// </summary>
        [System.Xml.Serialization.XmlArray("Plugins", IsNullable = true)]
        public List<Plugin> Plugins
        {
            get { return plugins; }
            set { plugins = value; }
        }
        [System.Xml.Serialization.XmlArray("Subscribers", IsNullable = true)]
        public List<VssSubscriber> Subscribers
        {
            get { return subscribers; }
            set { subscribers = value; }
        }
        
        [System.Xml.Serialization.XmlElement("Restore")]
        public RestoreMethod RestoreMethod
        {
            get { return restoreMethod; }
            set { restoreMethod = value; }
        }

        [System.Xml.Serialization.XmlArray("ExcludeFiles")]
        public List<ExcludeFile> ExcludeFiles
        {
            get { return excludeFiles; }
            set { excludeFiles = value; }
        }

        [System.Xml.Serialization.XmlArray("Components")]
        public List<Component> Components
        {
            get { return components; }
            set { components = value; }
        }

        public VssWriterConfig()
        {
            // XmlSerializer runs this constructor before assigning the elements it finds, so these
            // values remain whenever the XML omits Name or Id; subscribers is not assigned here
            // and stays null.
            writerName = "LANDETRO.VSS.Writer";
            writerId = new Guid(DEFAULT_GUID);

            plugins = null;

            this.excludeFiles = null;
            this.components = null;

            // This is the default struct value, not one of the RestoreMethod constructors, so
            // UseWriter is the enum's zero value rather than VSS_WRE_IF_REPLACE_FAILS.
            this.restoreMethod = new RestoreMethod();
        }

        
    }
}
