/*
 * Delegate and event kinds for subscriber notifications. The object result lets a handler answer
 * with a bool or, for PrepareBackup, with a string.
 */
using System;

namespace LANDETRO.VSS
{
	public delegate object VssWriterEventHandler(VssEventType vet, System.Guid snapshotId, object args);

	/// <summary>
	/// Summary description for VssEventType.
	/// </summary>
	[Serializable()]
	public enum VssEventType
	{
		Freeze,
		Thaw,
		PrepareBackup,
		PrepareSnapshot,
		PostSnapshot,
		BackupComplete,
		BackupShutdown,
		PreRestore,
		PostRestore,
		Identify,
		Abort,
        ForceAbort
	}
}
