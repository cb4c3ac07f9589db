/*
 * Plugin contract that returns components and exclude files for one section name.
 */
using System.Collections.Generic;

namespace LANDETRO.VSS.Configuration
{
    public interface IVssWriterSettings
    {
        List<Component> GetComponents(string section);
        List<ExcludeFile> GetExcludeFiles(string section);
    }
}
