/*
 * Bit flags for file backup types. Backup bits fill the low byte and snapshot bits the second
 * byte, and two combined masks cover each group.
 */
namespace LANDETRO.VSS.Configuration
{
    public enum VSS_FILE_SPEC_BACKUP_TYPE
    {
        VSS_FSBT_FULL_BACKUP_REQUIRED = 0x00000001,
        VSS_FSBT_DIFFERENTIAL_BACKUP_REQUIRED = 0x00000002,
        VSS_FSBT_INCREMENTAL_BACKUP_REQUIRED = 0x00000004,
        VSS_FSBT_LOG_BACKUP_REQUIRED = 0x00000008,
        VSS_FSBT_FULL_SNAPSHOT_REQUIRED = 0x00000100,
        VSS_FSBT_DIFFERENTIAL_SNAPSHOT_REQUIRED = 0x00000200,
        VSS_FSBT_INCREMENTAL_SNAPSHOT_REQUIRED = 0x00000400,
        VSS_FSBT_LOG_SNAPSHOT_REQUIRED = 0x00000800,
        /// <summary>
        /// 1|2|4|8 gives 0x0F.
        /// </summary>
        VSS_FSBT_ALL_BACKUP_REQUIRED = VSS_FSBT_FULL_BACKUP_REQUIRED |
                        VSS_FSBT_DIFFERENTIAL_BACKUP_REQUIRED |
                        VSS_FSBT_INCREMENTAL_BACKUP_REQUIRED |
                        VSS_FSBT_LOG_BACKUP_REQUIRED,
        /// <summary>
        /// 0x100|0x200|0x400|0x800 gives 0xF00; the two masks share no bits, so either group can be
        /// tested alone.
        /// </summary>
        VSS_FSBT_ALL_SNAPSHOT_REQUIRED = VSS_FSBT_FULL_SNAPSHOT_REQUIRED |
                        VSS_FSBT_DIFFERENTIAL_SNAPSHOT_REQUIRED |
                        VSS_FSBT_INCREMENTAL_SNAPSHOT_REQUIRED |
                        VSS_FSBT_LOG_SNAPSHOT_REQUIRED
    }
}
