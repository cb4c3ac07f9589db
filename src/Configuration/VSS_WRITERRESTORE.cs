/*
 * Sequential ordinals, not flags; zero is the enum's undefined default.
 */
namespace LANDETRO.VSS.Configuration
{
    public enum VSS_WRITERRESTORE
    {
        VSS_WRE_UNDEFINED = 0x00,
        VSS_WRE_NEVER = 0x01,
        VSS_WRE_IF_REPLACE_FAILS = 0x02,
        VSS_WRE_ALWAYS = 0x03
    }
}
