/*
 * Ordinal component kinds; zero is the undefined default of the enum.
 */
namespace LANDETRO.VSS.Configuration
{
    public enum VSS_COMPONENT_TYPE
    {
        VSS_CT_UNDEFINED = 0x00,
        VSS_CT_DATABASE = 0x01,
        VSS_CT_FILEGROUP = 0x02
    }
}
