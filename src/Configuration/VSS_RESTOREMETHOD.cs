/*
 * Restore methods are sequential ordinals from 0 to 7, not bits: 0x03 equals 0x01|0x02, so values
 * must not be ORed.
 */
namespace LANDETRO.VSS.Configuration
{
    public enum VSS_RESTOREMETHOD
    {
        VSS_RME_UNDEFINED = 0x00,
        VSS_RME_RESTORE_IF_NOT_THERE = 0x01,
        VSS_RME_RESTORE_IF_CAN_REPLACE = 0x02,
        VSS_RME_STOP_RESTORE_START = 0x03,
        VSS_RME_RESTORE_TO_ALTERNATE_LOCATION = 0x04,
        VSS_RME_RESTORE_AT_REBOOT = 0x05,
        VSS_RME_RESTORE_AT_REBOOT_IF_CANNOT_REPLACE = 0x06,
        VSS_RME_CUSTOM = 0x07
    }
}
