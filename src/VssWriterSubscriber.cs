/*
 * Exposes VSS writer steps to remote callers and passes each step to the handlers subscribed to
 * VssWriterEvent. Each lifecycle method returns success at once when the DisableVSS app setting is
 * true. Otherwise it calls HandleEvent, which invokes the handlers one at a time, ANDs their
 * boolean results and stops at the first exception. PrepareForBackup instead collects the handle
 * names the handlers return. The first constructed instance reads the disabled flag and the writer
 * settings, and later instances copy them through the static INSTANCE. Components and ExcludeFiles
 * expose those settings lists.
 */
using System;
using System.Diagnostics;
using System.Configuration;
using System.Collections.Generic;

using ML.Remoting;

using LANDETRO.VSS.Configuration;

namespace LANDETRO.VSS
{
    /// <summary>
    /// Implements the IVssWriterSubscriber interface
    /// </summary>
    public class VssWriterSubscriber : MarshalByRefObject, IVssWriterSubscriber, IRemotingComponent
    {
        /// <summary>
        /// Normal progress is traced under CATEGORY, while handler failures with their exceptions
        /// also go through TraceHelper under CATEGORY_ERROR so they can be filtered apart.
        /// </summary>
        private static string CATEGORY = "VssWriterSubscriber";
        private static string CATEGORY_ERROR = "ErrorVssWriterSubscriber";

        /// <summary>
        /// INSTANCE_LOCK is taken only in CreateInstance; the constructor checks and sets INSTANCE
        /// without it.
        /// </summary>
        private static VssWriterSubscriber INSTANCE = null;
        private static readonly object INSTANCE_LOCK = new object();

        /// <summary>
        /// When true, every lifecycle method skips the handlers and returns its success value:
        /// true, or an empty list for PrepareForBackup.
        /// </summary>
        private bool vssDisabled = false;
        private VssWriterSettings vssSettings;

        public event VssWriterEventHandler VssWriterEvent;

        public VssWriterSubscriber()
        {
            // Only the first constructed object reads configuration and settings; any later
            // instance, such as one built by remoting activation, shares them.
            if (INSTANCE == null)
            {
                INSTANCE = this;

                Trace.WriteLine("Ctor writer subscriber.", CATEGORY);
                // A missing or unparseable DisableVSS value leaves vssDisabled false, so VSS stays
                // enabled; "true" in any letter case disables it, but "yes" or "1" does not.
                bool.TryParse(ConfigurationManager.AppSettings["DisableVSS"], out vssDisabled);

                if (vssDisabled)
                {
                    Trace.WriteLine("VSS is not enabled.", CATEGORY);
                }

                vssSettings = new VssWriterSettings();
            }
            else
            {
                // Only the flag and settings are shared; each instance keeps its own
                // VssWriterEvent, so handlers subscribed on one instance are not called by
                // another.
                vssDisabled = INSTANCE.vssDisabled;
                vssSettings = INSTANCE.vssSettings;
            }
        }

        /// <summary>
        /// Returns the shared instance, building it under the lock if none exists yet; if an
        /// instance was already built directly with new, that one is returned.
        /// </summary>
        public static VssWriterSubscriber CreateInstance()
        {
            lock (INSTANCE_LOCK)
            {
                if (INSTANCE == null)
                {
                    // The constructor sees INSTANCE as null and stores itself, so this assignment
                    // stores the same object again.
                    INSTANCE = new VssWriterSubscriber();
                }
                return INSTANCE;
            }
        }

        /// <summary>
        /// Returns the settings' own list, so callers who change it change the shared settings;
        /// when the list is null, each call returns a new empty list whose changes are not kept.
        /// </summary>
        public List<Component> Components
        {
            get
            {
                if (vssSettings.Components != null)
                {
                    Trace.WriteLine(string.Format("Components: [{0}]", vssSettings.Components.Count), CATEGORY);
                    return vssSettings.Components;
                }
                Trace.WriteLine("No components defined.", CATEGORY);
                return new List<Component>();
            }
        }

        public List<ExcludeFile> ExcludeFiles
        {
            get
            {
                if (vssSettings.ExcludeFiles != null)
                {
                    Trace.WriteLine(string.Format("Exclude files: [{0}]", vssSettings.ExcludeFiles.Count), CATEGORY);
                    return vssSettings.ExcludeFiles;
                }
                Trace.WriteLine("No exclude files defined.", CATEGORY);
                return new List<ExcludeFile>();
            }
        }

        #region IVssWriterSubscriber Members

        /// <summary>
        /// Returns an empty list when disabled or when no handler gives a name, the non-empty names
        /// otherwise, or null on failure. For example, handlers returning "A", "" and "B" give
        /// ["A", "B"]; if the second one throws, the third is not called and the result is null.
        /// </summary>
        public List<string> PrepareForBackup(Guid snapshotId, List<string> componentsNames)
        {
            List<string> handleNames = new List<string>();

            if (!vssDisabled)
            {
                Trace.WriteLine("Prepare for backup", CATEGORY);
                try
                {
                    // With no handlers the result is an empty list, the same as when every handler
                    // returns no handle name.
                    if (VssWriterEvent == null)
                    {
                        Trace.WriteLine("There are no delegates for PrepareBackup in chain.", CATEGORY);
                    }
                    else
                    {
                        // Handlers are called one by one so each handle name can be collected and
                        // a failure can stop the chain.
                        Delegate[] delegateChain = VssWriterEvent.GetInvocationList();
                        Trace.WriteLine(string.Format("Invoke delegate chain contains {0} members.", delegateChain.Length), CATEGORY);
                        for (int i = 0; i < delegateChain.Length; i++)
                        {
                            VssWriterEventHandler handler = (VssWriterEventHandler)delegateChain[i];
                            try
                            {
                                Trace.WriteLine("Asking for handle...", CATEGORY);
                                // A handler that returns a value that is not a string makes this
                                // cast throw, and the catch below treats that as a failure.
                                string handleName = (string)handler(VssEventType.PrepareBackup, snapshotId, componentsNames);
                                Trace.WriteLine(string.Format("Handle acquired is named [{0}]", String.IsNullOrEmpty(handleName) ? "NO NAME" : handleName), CATEGORY);
                                if (!String.IsNullOrEmpty(handleName))
                                {
                                    handleNames.Add(handleName);
                                }
                            }
                            catch (Exception exc)
                            {
                                Trace.WriteLine(string.Format("error: InvokeDelegateChain failed - {0}", exc.Message), CATEGORY);
                                TraceHelper.WriteLine("error: InvokeDelegateChain failed during PrepareBackup.", exc, CATEGORY_ERROR);
                                // Null signals failure to the caller, unlike an empty list which
                                // means success with no handle names; later handlers are not
                                // called.
                                handleNames = null;
                                break;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // This covers failures outside a single handler call, such as reading the
                    // invocation list; it is traced only under CATEGORY.
                    Trace.WriteLine(string.Format("error: BroadcastEvent failed - {0}", exc.Message), CATEGORY);
                    handleNames = null;
                }
            }

            return handleNames;
        }

        /// <summary>
        /// This and each lifecycle method below follow the same pattern: true when disabled,
        /// otherwise HandleEvent's result. HandleEvent checks vssDisabled again, so the check here
        /// only decides whether the step is traced.
        /// </summary>
        public bool PrepareSnapshot(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Prepare for snapshot", CATEGORY);
                successfull = HandleEvent(VssEventType.PrepareSnapshot, snapshotId);
            }

            return successfull;
        }

        public bool Freeze(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Freeze", CATEGORY);
                successfull = HandleEvent(VssEventType.Freeze, snapshotId);
            }

            return successfull;
        }

        public bool Thaw(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Thaw", CATEGORY);
                successfull = HandleEvent(VssEventType.Thaw, snapshotId);
            }

            return successfull;
        }

        public bool PostSnapshot(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Post snapshot", CATEGORY);
                successfull = HandleEvent(VssEventType.PostSnapshot, snapshotId);
            }

            return successfull;
        }

        public bool BackupComplete(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Backup complete", CATEGORY);
                successfull = HandleEvent(VssEventType.BackupComplete, snapshotId);
            }

            return successfull;
        }

        public bool BackupShutdown(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Backup shutdown", CATEGORY);
                successfull = HandleEvent(VssEventType.BackupShutdown, snapshotId);
            }

            return successfull;
        }

        public bool Abort(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Abort", CATEGORY);
                successfull = HandleEvent(VssEventType.Abort, snapshotId);
            }

            return successfull;
        }

        public bool ForceAbort(Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Force abort", CATEGORY);
                successfull = HandleEvent(VssEventType.ForceAbort, snapshotId);
            }

            return successfull;
        }

        /// <summary>
        /// Restore steps carry no snapshot id, so handlers get Guid.Empty.
        /// </summary>
        public bool PreRestore()
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Pre restore", CATEGORY);
                successfull = HandleEvent(VssEventType.PreRestore, Guid.Empty);
            }

            return successfull;
        }

        /// <summary>
        /// Like PreRestore, handlers receive Guid.Empty because no snapshot id is passed.
        /// </summary>
        public bool PostRestore()
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                Trace.WriteLine("Post restore", CATEGORY);
                successfull = HandleEvent(VssEventType.PostRestore, Guid.Empty);
            }

            return successfull;
        }

        #endregion

        #region IRemotingComponent Members

        /// <summary>
        /// Initializes the remoting object with passed in values
        /// </summary>
        /// <param name="ConfigDir">The configuration file for the assembly</param>
        /// <returns>Returns <b>True</b> if initialization was successful</returns>
        public bool Init(string ConfigDir)
        {
            // ConfigDir is not used and the result is always true; configuration comes from
            // AppSettings, which the constructor reads.
            Trace.WriteLine("Init.", CATEGORY);
            return true;
        }

        public void UnInit()
        {
            Trace.WriteLine("Uninit.", CATEGORY);
        }

        #endregion

        /// <summary>
        /// A null lifetime service means the remoting lease never expires, so the shared instance
        /// and its subscribed handlers stay reachable for as long as the application domain lives.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Calls every handler in subscription order and returns true only if all of them return
        /// true. For example, results true, false, true give false, and all three handlers still
        /// run. An exception stops the loop and returns false. With no handlers the result is true.
        /// </summary>
        private bool HandleEvent(VssEventType eventType, Guid snapshotId)
        {
            bool successfull = true;
            if (!vssDisabled)
            {
                try
                {
                    if (VssWriterEvent == null)
                    {
                        Trace.WriteLine(string.Format("There are no delegates for {0} in chain.", eventType.ToString()), CATEGORY);
                    }
                    else
                    {
                        Delegate[] delegateChain = VssWriterEvent.GetInvocationList();
                        Trace.WriteLine(string.Format("Invoke delegate chain contains {0} members.", delegateChain.Length), CATEGORY);
                        for (int i = 0; i < delegateChain.Length; i++)
                        {
                            VssWriterEventHandler handler = (VssWriterEventHandler)delegateChain[i];
                            try
                            {
                                // Handlers get a null component list for these steps. A handler
                                // returning null or a value that is not a bool makes the unboxing
                                // cast throw, which counts as a failure.
                                successfull &= (bool)handler(eventType, snapshotId, null);
                            }
                            catch (Exception exc)
                            {
                                Trace.WriteLine(string.Format("error: InvokeDelegateChain failed - {0}", exc.Message), CATEGORY);
                                TraceHelper.WriteLine(string.Format("error: InvokeDelegateChain failed during {0}", eventType.ToString()), exc, CATEGORY_ERROR);
                                successfull = false;
                                break;
                            }
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Failures outside a single handler call end here, give false, and are traced
                    // only under CATEGORY.
                    Trace.WriteLine(string.Format("error: Failed - {0}", exc.Message), CATEGORY);
                    successfull = false;
                }
            }

            return successfull;
        }
    }
}
