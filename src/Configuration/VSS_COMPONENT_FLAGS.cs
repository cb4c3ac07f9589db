/*
 * Single-bit flags (1, 2, 4), meant to be combined with bitwise OR.
 */
namespace LANDETRO.VSS.Configuration
{
    public enum VSS_COMPONENT_FLAGS
    {
        VSS_CF_BACKUP_RECOVERY = 0x00000001,
        VSS_CF_APP_ROLLBACK_RECOVERY = 0x00000002,
        VSS_CF_NOT_SYSTEM_STATE = 0x00000004
    }
}
