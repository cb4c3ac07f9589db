/*
 * Value type that holds a path, a filename pattern and a subdirectory flag, with a readable
 * ToString for tracing.
 */
using System;
using System.IO;

namespace LANDETRO.VSS.Configuration
{
    [Serializable()]
    public struct ExcludeFile
    {
        /************************************/
        /*                                  */
        /*              Members             */
        /*                                  */
        /************************************/

        private string path;
        private string filename;
        private bool includeSubdirectories;


        /************************************/
        /*                                  */
        /*            Properties            */
        /*                                  */
        /************************************/
        public string Path
        {
            get { return this.path; }
            // Assignments through the property are resolved to an absolute path against the
            // current directory. GetFullPath throws on null or empty input.
            set { this.path = System.IO.Path.GetFullPath(value); }
        }

        public string Filename
        {
            get { return this.filename; }
            set { this.filename = value; }
        }

        public bool IncludeSubdirectories
        {
            get { return this.includeSubdirectories; }
            set { this.includeSubdirectories = value; }
        }


        /************************************/
        /*                                  */
        /*             Methods              */
        /*                                  */
        /************************************/
        public ExcludeFile(string path, string filename, bool includeSubdirectories)
        {
            // Stores path as given, so a relative path stays relative until the setter is used.
            this.path = path;
            this.filename = filename;
            this.includeSubdirectories = includeSubdirectories;
        }
        public override string ToString()
        {
            // Example: ("C:\temp", "*.tmp", true) gives "Exclude file = path:[C:\temp],
            // filename:[*.tmp], include subdirectories: [yes]".
            return string.Format("Exclude file = path:[{0}], filename:[{1}], include subdirectories: [{2}]",
                this.path,
                this.filename,
                this.includeSubdirectories ? "yes" : "no"
            );
        }

    }
}
