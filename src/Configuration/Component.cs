/*
 * Value type that describes one backup component: its kind, name, description, optional path,
 * selection flags, optional flags and the list of file entries it includes. Every constructor
 * starts the component with an empty file list. The AddFile overloads build IncludeFile entries
 * and pass the component's name as the first argument. Because this is a struct, copies share the
 * same Files list reference, so a file added through one copy shows in all copies. Two static
 * helpers build paths rooted at the directory separator.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using System.Collections.Generic;

namespace LANDETRO.VSS.Configuration
{
    [Serializable()]
    public struct Component
    {
        /************************************/
        /*                                  */
        /*              Members             */
        /*                                  */
        /************************************/

        private VSS_COMPONENT_TYPE componentType;
        /// <summary>
        /// Null unless the constructor that takes a path, or the Path setter, supplies one.
        /// </summary>
        private string path;
        private string name;
        private string description;
        private bool selectable;
        private bool selectableForRestore;
        /// <summary>
        /// Always 0 after construction; only the setter changes it.
        /// </summary>
        private UInt32 optionalFlags;
        /// <summary>
        /// A default(Component) leaves this null, and AddFile then throws NullReferenceException;
        /// each explicit constructor creates an empty list.
        /// </summary>
        private List<IncludeFile> files;


        /************************************/
        /*                                  */
        /*            Properties            */
        /*                                  */
        /************************************/
        public VSS_COMPONENT_TYPE ComponentType
        {
            set { this.componentType = value; }
            get { return this.componentType; }
        }

        public String Path
        {
            set { this.path = value; }
            get { return this.path; }
        }

        public String Name
        {
            set { this.name = value; }
            get { return this.name; }
        }

        public String Description
        {
            set { this.description = value; }
            get { return this.description; }
        }

        public Boolean Selectable
        {
            set { this.selectable = value; }
            get { return this.selectable; }
        }

        public Boolean SelectableForRestore
        {
            set { this.selectableForRestore = value; }
            get { return this.selectableForRestore; }
        }

        public UInt32 OptionalFlags
        {
            set { this.optionalFlags = value; }
            get { return this.optionalFlags; }
        }

        public List<IncludeFile> Files
        {
            // Replaces the list reference for this copy only; copies of the struct made earlier
            // keep the old list.
            set { this.files = value; }
            get { return this.files; }
        }

        /************************************/
        /*                                  */
        /*             Methods              */
        /*                                  */
        /************************************/
        public Component(VSS_COMPONENT_TYPE componentType, string name, string description)
        {
            // Defaults: no path, selectable for backup, not selectable for restore, no optional
            // flags.
            this.componentType = componentType;
            this.path = null;
            this.name = name;
            this.description = description;
            this.selectable = true;
            this.selectableForRestore = false;
            this.optionalFlags = 0;
            this.files = new List<IncludeFile>();
        }

        public Component(VSS_COMPONENT_TYPE componentType, string name, string description, bool selectable)
        {
            this.componentType = componentType;
            this.path = null;
            this.name = name;
            this.description = description;
            this.selectable = selectable;
            this.selectableForRestore = false;
            this.optionalFlags = 0;
            this.files = new List<IncludeFile>();
        }

        public Component(VSS_COMPONENT_TYPE componentType, string name, string description, bool selectable, bool selectableForRestore)
        {
            this.componentType = componentType;
            this.path = null;
            this.name = name;
            this.description = description;
            this.selectable = selectable;
            this.selectableForRestore = selectableForRestore;
            this.optionalFlags = 0;
            this.files = new List<IncludeFile>();
        }

        /// <summary>
        /// This is the only overload that sets path, and path comes before the two flags.
        /// </summary>
        public Component(VSS_COMPONENT_TYPE componentType, string name, string description, string path,
        bool selectable, bool selectableForRestore)
        {
            this.componentType = componentType;
            this.path = path;
            this.name = name;
            this.description = description;
            this.selectable = selectable;
            this.selectableForRestore = selectableForRestore;
            this.optionalFlags = 0;
            this.files = new List<IncludeFile>();
        }

        public void AddFile(IncludeFile file)
        {
            // Appends with no duplicate or null check.
            this.files.Add(file);
        }
        public void AddFile(String path, String filename, bool includeSubdirectories)
        {
            // Passes the component's name as it stands at call time, so a later rename does not
            // reach entries already added.
            AddFile(new IncludeFile(this.name, path, filename, includeSubdirectories));
        }
        public void AddFile(String path, String filename, bool includeSubdirectories, uint backupTypeMask)
        {
            AddFile(new IncludeFile(this.name, path, filename, includeSubdirectories, backupTypeMask));
        }
        public static string RootPath(string path)
        {
            // Throws IndexOutOfRangeException for an empty string and NullReferenceException for
            // null. Example with a backslash separator: "data" becomes "\data", while "\data" is
            // returned unchanged.
            if (path[0] == System.IO.Path.DirectorySeparatorChar)
            {
                return path;
            }
            return String.Format("{0}{1}", System.IO.Path.DirectorySeparatorChar, path);
        }

        public static string PathCombine(string path1, string path2)
        {
            // Only path1 is rooted, and path2 is appended as is after one separator. Example:
            // ("db", "logs") gives "\db\logs" with a backslash separator.
            return String.Format("{0}{1}{2}", RootPath(path1), System.IO.Path.DirectorySeparatorChar, path2);
        }
    }
}
