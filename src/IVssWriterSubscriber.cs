/*
 * Remoting contract for a writer-side subscriber. It exposes the configured components and exclude
 * files, takes one call per phase of a snapshot cycle keyed by snapshot id, takes two restore
 * calls, and declares VssWriterEvent, which VssWriterListener handles.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;

using ML.Remoting;

using LANDETRO.VSS.Configuration;

namespace LANDETRO.VSS
{
    public interface IVssWriterSubscriber : ML.Remoting.IRemotingComponent
    {
        List<LANDETRO.VSS.Configuration.Component> Components { get; }

        List<ExcludeFile> ExcludeFiles { get; }

        /// <summary>
        /// Returns the names of the events that the writer waits on before the snapshot.
        /// </summary>
        List<string> PrepareForBackup(Guid snapshotId, List<string> componentsNames);
        bool PrepareSnapshot(Guid snapshotId);
        bool Freeze(Guid snapshotId);
        bool Thaw(Guid snapshotId);

        bool PostSnapshot(Guid snapshotId);
        bool BackupComplete(Guid snapshotId);
        bool BackupShutdown(Guid snapshotId);

        bool Abort(Guid snapshotId);
        bool ForceAbort(Guid snapshotId);

        /// <summary>
        /// The restore calls take no snapshot id.
        /// </summary>
        bool PreRestore();
        bool PostRestore();

        event VssWriterEventHandler VssWriterEvent;
    }
}
