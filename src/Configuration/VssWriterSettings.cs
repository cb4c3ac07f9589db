/*
 * Loads writer settings from an XML file and exposes them with plugin results merged in. The file
 * sits in the folder named by the SettingsDir app setting, or in the working directory when that
 * setting is missing. Read runs once, in the constructor; any IO or XML failure is traced and
 * rethrown, so construction fails. The ExcludeFiles and Components getters rebuild their lists on
 * every access: configured entries come first, then entries from each plugin assembly, which is
 * loaded and instantiated again each time. A plugin that fails to load is traced and skipped.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;

namespace LANDETRO.VSS.Configuration
{
    public class VssWriterSettings
    {
        private VssWriterConfig vssWriterConfig;

        private string dataFolder;

        private const string CATEGORY = "VssWriterSettings";
        private const string SETTINGS_FILE = "VssWriterSettings.xml";

        public List<ExcludeFile> ExcludeFiles
        {
            get
            {
                List<ExcludeFile> excludeFiles = new List<ExcludeFile>();
                excludeFiles.AddRange(vssWriterConfig.ExcludeFiles);
                // Each access repeats all plugin loading and queries, so callers that need the
                // list more than once should keep the result.
                excludeFiles.AddRange(GetAppSpecificExcludeFiles());
                return excludeFiles;
            }
        }

        public List<Component> Components
        {
            get
            {
                ComponentCollection collection = new ComponentCollection();
                // Configured components go into the collection before plugin components, so
                // ComponentCollection receives them in that order.
                collection.AddRange(vssWriterConfig.Components);
                collection.AddRange(GetAppSpecificComponents());
                return collection.Components;
            }
        }

        public RestoreMethod RestoreMethod
        {
            get { return vssWriterConfig.RestoreMethod; }
        }

        public String WriterName
        {
            get { return vssWriterConfig.WriterName; }
        }

        public System.Guid WriterId
        {
            get { return vssWriterConfig.WriterId; }
        }

        public List<VssSubscriber> Subscribers
        {
            get { return vssWriterConfig.Subscribers; }
        }

        public VssWriterSettings()
        {
            // A relative folder resolves against the process working directory when the file is
            // opened.
            dataFolder = ConfigurationManager.AppSettings["SettingsDir"];
            
            if (string.IsNullOrEmpty(dataFolder)) { dataFolder = "."; }
            
            Read();
        }

        private void Read()
        {
            // The fresh instance gives the serializer its type. On failure the exception is
            // rethrown, so this empty instance never reaches callers.
            vssWriterConfig = new VssWriterConfig();

            XmlSerializer ser = new XmlSerializer(vssWriterConfig.GetType());
            StreamReader textReader = null;

            try
            {
                textReader = new StreamReader(Path.Combine(dataFolder, SETTINGS_FILE));
                vssWriterConfig = (VssWriterConfig)ser.Deserialize(textReader);
            }
            catch (IOException ioEx)
            {
                // FileNotFoundException derives from IOException, so a missing settings file also
                // ends up here.
                Trace.WriteLine("Error: Load settings IO - " + ioEx.Message, CATEGORY);
                throw;
            }
            catch (XmlException xmlEx)
            {
                Trace.WriteLine("Error: Load settings Format - " + xmlEx.Message, CATEGORY);
                throw;
            }
            finally
            {
                // Closes the reader whether deserialization succeeded or threw.
                if (textReader != null) { textReader.Close(); }
            }
        }

        #region application specific plugins methods

        private List<ExcludeFile> GetAppSpecificExcludeFiles()
        {
            List<ExcludeFile> excludeFiles = new List<ExcludeFile>();
            IVssWriterSettings plugin = null;

            // Plugins is enumerated without a null check, so the deserialized config must supply a
            // list, even an empty one.
            foreach (Plugin vssPlugin in vssWriterConfig.Plugins)
            {
                plugin = LoadAppSpecificAssembly(vssPlugin.AssemblyName, vssPlugin.BuilderObject);

                if (plugin != null)
                {
                    // With subscribers present, the plugin is queried once per enabled subscriber
                    // using its ServiceName, and if none are enabled it adds nothing. A null or
                    // empty list means one query with an empty section. Example: two plugins and
                    // three subscribers, two of them enabled, make four GetExcludeFiles calls.
                    if (vssWriterConfig.Subscribers != null && vssWriterConfig.Subscribers.Count > 0)
                    {
                        foreach (VssSubscriber sub in vssWriterConfig.Subscribers)
                        {
                            if (sub.Enabled)
                            {
                                excludeFiles.AddRange(plugin.GetExcludeFiles(sub.ServiceName));
                            }
                        }
                    }
                    else
                    {
                        excludeFiles.AddRange(plugin.GetExcludeFiles(string.Empty));
                    }
                }
            }

            return excludeFiles;
        }

        private List<Component> GetAppSpecificComponents()
        {
            ComponentCollection collection = new ComponentCollection();

            IVssWriterSettings plugin = null;

            foreach (Plugin vssPlugin in vssWriterConfig.Plugins)
            {
                plugin = LoadAppSpecificAssembly(vssPlugin.AssemblyName, vssPlugin.BuilderObject);

                if (plugin != null)
                {
                    // Same per-subscriber dispatch as GetAppSpecificExcludeFiles.
                    if (vssWriterConfig.Subscribers != null && vssWriterConfig.Subscribers.Count > 0)
                    {
                        foreach (VssSubscriber sub in vssWriterConfig.Subscribers)
                        {
                            if (sub.Enabled)
                            {
                                collection.AddRange(plugin.GetComponents(sub.ServiceName));
                            }
                        }
                    }
                    else
                    {
                        collection.AddRange(plugin.GetComponents(string.Empty));
                    }
                }
            }

            return collection.Components;
        }

        private IVssWriterSettings LoadAppSpecificAssembly(string assemblyName, string builderObject)
        {
            IVssWriterSettings plugin = null;

            try
            {
                // LoadFrom takes a file path; a relative one resolves against the working
                // directory.
                Assembly assembly = Assembly.LoadFrom(assemblyName);

                // builderObject must be the namespace-qualified type name; GetType returns null
                // instead of throwing when no such type exists.
                Type type = assembly.GetType(builderObject);
                if (type != null)
                {
                    // The type needs a public parameterless constructor. A type that does not
                    // implement IVssWriterSettings makes the cast throw InvalidCastException,
                    // which the general catch traces.
                    plugin = (IVssWriterSettings)Activator.CreateInstance(type);
                }
                else
                {
                    Trace.WriteLine(string.Format("error: Cannot find class [{0}].", builderObject), CATEGORY);
                }
            }
            catch (FileNotFoundException fex)
            {
                Trace.WriteLine(string.Format("error: [fex] {0}", fex.Message), CATEGORY);
            }
            catch (Exception ex)
            {
                // Every failure leaves plugin null, so the caller skips this entry instead of
                // failing the whole settings read.
                Trace.WriteLine(string.Format("error: [ex] {0}", ex.Message), CATEGORY);
            }

            return plugin;
        }

        #endregion

    }
}
