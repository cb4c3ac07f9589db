/*
 * Holds back application work while a snapshot of this module's data is being prepared.
 * Application threads call CheckVssParticipation before a unit of work and dispose the returned
 * object afterwards; unless VSS is disabled, that object holds a reader lock in between.
 * HandleMessage is attached to the subscriber on the first check. It sets participating on
 * PrepareBackup, and on PrepareSnapshot it takes the writer lock, which waits for outstanding
 * work, then signals a named event. New callers poll until Thaw, BackupShutdown, Abort or
 * ForceAbort clears participating, or until Stop is called.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Resources;
using System.Collections.Generic;
using System.Runtime.Remoting.Lifetime;
using System.Configuration;

namespace LANDETRO.VSS
{
    public sealed class VssWriterListener : MarshalByRefObject, IDisposable
    {
        /// <summary>
        /// Runs once, on the caller's thread, when that caller finds a backup in progress, before
        /// it starts waiting.
        /// </summary>
        public delegate void Action();

        /// <summary>
        /// Token for one enlisted unit of work. Dispose it exactly once, on the thread that
        /// obtained it: ReaderWriterLock reader locks belong to the acquiring thread, and releasing
        /// one that is not held throws ApplicationException.
        /// </summary>
        public class VssParticipation : IDisposable
        {
            private VssWriterListener _parent = null;

            public static readonly VssParticipation ShutdownInProgress;

            static VssParticipation()
            {
                // Shared instance with no parent, so disposing it does nothing and callers can
                // dispose whatever CheckVssParticipation returns.
                ShutdownInProgress = new VssParticipation(null);
            }

            internal VssParticipation(VssWriterListener parent)
            {
                _parent = parent;
            }

            #region IDisposable Members

            public void Dispose()
            {
                if (_parent != null)
                {
                    _parent.EndVssParticipation();
                }
            }

            #endregion
        }

        /// <summary>
        /// Set by Stop and never reset; it ends every wait loop in CheckVss.
        /// </summary>
        private ManualResetEvent mreStop;

        /// <summary>
        /// Triggered from the prepare snapshot event
        /// </summary>
        private EventWaitHandle mrePrepareForBackup;

        /// <summary>
        /// Thread exclusive op flag, when set, no requests from application can be handled
        /// </summary>
        private ReaderWriterLock rwlVssParticipation;

        /// <summary>
        /// VSS subscriber implementation
        /// </summary>
        private VssWriterSubscriber vssSubscriber;

        /// <summary>
        /// Timeout after which a running operation should be interrupted
        /// </summary>
        private TimeSpan lockTimeout;

        /// <summary>
        /// Log file name, used only as the Trace category.
        /// </summary>
        string category;

        /// <summary>
        /// When empty, the component-list filter is bypassed and the module joins every backup.
        /// </summary>
        string componentName;

        /// <summary>
        /// Milliseconds between checks while a caller waits in CheckVss.
        /// </summary>
        int stopCheckTimeout;

        /// <summary>
        /// Module ID
        /// </summary>
        private string moduleId = Guid.NewGuid().ToString();

        /// <summary>
        /// True from an accepted PrepareBackup until Thaw, BackupShutdown, Abort or ForceAbort, or
        /// until a stopped CheckVss clears it.
        /// </summary>
        private bool participating = false;

        /// <summary>
        /// Set from the DisableVSS setting, or when no subscriber could be created.
        /// </summary>
        private bool vssDisabled = false;

        private bool participateIfAffectedOnly = false;

        /// <summary>
        /// Set by ForceAbort and cleared only by a PrepareBackup that carries a component list.
        /// While it is set, every handler result other than those for ForceAbort and PrepareBackup
        /// is false.
        /// </summary>
        private bool forceAbort = false;

        public VssWriterListener(string log)
        {
            Init(log, string.Empty);
        }

        public VssWriterListener(string log, string componentName)
        {
            Init(log, componentName);
        }

        private void Init(string logFilename, string componentName)
        {
            category = logFilename;
            this.componentName = componentName;

            participating = false;

            mreStop = new ManualResetEvent(false);
            // Named system event; a new Guid per instance keeps the name distinct, and
            // PrepareBackup returns this same name.
            mrePrepareForBackup = new EventWaitHandle(false, EventResetMode.ManualReset, moduleId);

            int timeoutParam = 0;
            // TryParse writes 0 when the setting is missing or not a number, so "abc", "0" and
            // "-5" all give the default of 10 minutes.
            Int32.TryParse(ConfigurationManager.AppSettings["VssTimeout"], out timeoutParam);
            if (timeoutParam <= 0) { timeoutParam = 10; }

            rwlVssParticipation = new ReaderWriterLock();
            lockTimeout = new TimeSpan(0, timeoutParam, 0);

            // Same fallback, in milliseconds: a missing or non-positive value gives 500.
            Int32.TryParse(ConfigurationManager.AppSettings["StopCheckTimeout"], out stopCheckTimeout);
            if (stopCheckTimeout <= 0) { stopCheckTimeout = 500; }

            // A missing or unparsable value leaves the filter off.
            Boolean.TryParse(ConfigurationManager.AppSettings["UseVSSComponentsList"], out participateIfAffectedOnly);
            if (participateIfAffectedOnly)
            {
                Trace.WriteLine(string.Format("This module will only participate in VSS backup operations " +
                     "if the component '{0}' is in the component list identified by VSS.", componentName), category);
            }

            Boolean.TryParse(ConfigurationManager.AppSettings["DisableVSS"], out vssDisabled);
            if (vssDisabled)
            {
                Trace.WriteLine("VSS is not enabled.", category);
            }
        }

        /// <summary>
        /// Runs on every CheckVss call but creates the subscriber only once. A null result disables
        /// VSS for the rest of this listener's life.
        /// </summary>
        private void InitVss()
        {
            if (!vssDisabled && vssSubscriber == null)
            {
                Trace.WriteLine("Init VSS " + moduleId, category);

                vssSubscriber = VssWriterSubscriber.CreateInstance();
                if (vssSubscriber == null)
                {
                    Trace.WriteLine("VSS Subscriber is not initialised", category);
                    vssDisabled = true;
                    return;
                }

                // Because the handler is attached here and not in Init, no events are handled
                // until the first caller checks in.
                vssSubscriber.VssWriterEvent += HandleMessage;

                Trace.WriteLine(string.Format("Task completion timeout to participate " +
                    "in VSS operations is set to {0} minutes.", lockTimeout.TotalMinutes), category);
            }
        }

        /// <summary>
        /// Returns true when the caller may go on and take a reader lock, and false when Stop ended
        /// the wait. With no backup in progress it returns true at once.
        /// </summary>
        private bool CheckVss(Action action)
        {
            bool shutDownInProgress = true;

            InitVss();

            if (participating)
            {
                bool waited = false;

                if (action != null)
                    action();

                // WaitOne returns false on each timeout, so the loop polls participating every
                // stopCheckTimeout ms. Example: a 3-second backup at 500 ms takes about six
                // checks.
                while (!mreStop.WaitOne(stopCheckTimeout, false))
                {
                    if (!participating)
                    {
                        break;
                    }

                    if (!waited)
                    {
                        Trace.WriteLine("Waiting for VSS operation to complete.", category);
                        waited = true;
                    }
                }

                // A zero-timeout WaitOne only samples the stop event: unset means the caller may
                // proceed.
                shutDownInProgress = !(mreStop.WaitOne(0, false));
                // Cleared here as well when Stop ended the wait, so a caller that gets past it does
                // not block again on the same operation. Otherwise it is false already, and a new
                // PrepareBackup may have set it since.
                if (!shutDownInProgress)
                    participating = false;
            }

            return shutDownInProgress;
        }

        /// <summary>
        /// The return value goes back through the event: a bool for most events and a string for
        /// PrepareBackup.
        /// </summary>
        private object HandleMessage(VssEventType e, Guid snapshotId, object args)
        {
            Trace.WriteLine(e.ToString(), category);

            switch (e)
            {
                case VssEventType.PrepareSnapshot:
                    if (participating)
                    {
                        // Waits until every undisposed VssParticipation has released its reader
                        // lock. Past lockTimeout this throws ApplicationException out of the
                        // handler, and the event is not set.
                        rwlVssParticipation.AcquireWriterLock(lockTimeout);
                        try
                        {
                            mrePrepareForBackup.Set();
                        }
                        finally
                        {
                            rwlVssParticipation.ReleaseWriterLock();
                        }
                    }
                    return !forceAbort;

                case VssEventType.Thaw:
                    if (participating)
                    {
                        // Resetting lets the next cycle's PrepareSnapshot signal afresh; clearing
                        // participating releases waiting callers at their next poll.
                        mrePrepareForBackup.Reset();
                        participating = false;
                    }
                    return !forceAbort;

                case VssEventType.BackupShutdown:
                    // Unlike Thaw, this leaves the prepare event set.
                    if (participating)
                    {
                        participating = false;
                    }
                    return !forceAbort;

                case VssEventType.Abort:
                    // Runs whether or not this module was participating.
                    mrePrepareForBackup.Reset();
                    participating = false;
                    return !forceAbort;

                case VssEventType.ForceAbort:
                    // Makes later handler results false until a new PrepareBackup arrives, while
                    // this event itself reports true.
                    forceAbort = true;
                    mrePrepareForBackup.Reset();
                    participating = false;
                    return true;

                case VssEventType.PrepareBackup:
                    {
                        // Anything other than a List<string>, including null, returns an empty
                        // string and leaves participating and forceAbort unchanged.
                        List<string> componentsAffected = args as List<string>;
                        if (componentsAffected != null)
                        {
                            Trace.WriteLine("Components affected: ", category);
                            foreach (string componentAffected in componentsAffected)
                            {
                                Trace.WriteLine(string.Format("  {0}", componentAffected), category);
                            }
                            forceAbort = false;

                            // The component check is an exact, case-sensitive match: with the
                            // filter on, componentName "Mail" does not match "mail".
                            if (!participateIfAffectedOnly || 
                                string.IsNullOrEmpty(componentName) ||
                                componentsAffected.Contains(componentName))
                            {
                                participating = true;
                                // This is the prepare event's name, in line with PrepareForBackup
                                // returning the names of events to wait on.
                                return moduleId;
                            }
                            else
                            {
                                Trace.WriteLine("Will not participate in operation.", category);
                                Trace.WriteLine(
                                    string.Format(
                                        "It will only participate if the component named [{0}] is affected.",
                                        componentName),
                                    category);
                                participating = false;
                                return string.Empty;
                            }
                        }
                        else
                            return string.Empty;
                    }
            }

            // Freeze, PostSnapshot, BackupComplete, PreRestore, PostRestore and Identify all end
            // here.
            return !forceAbort;
        }

        private bool EnlistInVssParticipation(Action action)
        {
            // No lock is taken here, and EndVssParticipation skips the release to match.
            if (vssDisabled)
            {
                return true;
            }

            bool shutdownInProgress = CheckVss(action);
            if (shutdownInProgress)
            {
                // Blocks while PrepareSnapshot holds the writer lock. Past lockTimeout it throws
                // ApplicationException, and the caller gets no token.
                rwlVssParticipation.AcquireReaderLock(lockTimeout);
            }

            return shutdownInProgress;
        }

        private void EndVssParticipation()
        {
            if (!vssDisabled)
            {
                // Must pair with the AcquireReaderLock in EnlistInVssParticipation, on the same
                // thread.
                rwlVssParticipation.ReleaseReaderLock();
            }
        }

        #region MarshalByRefObject Members

        public override object InitializeLifetimeService()
        {
            // A null lease keeps this remoted object alive for as long as the process runs.
            return null;
        }

        #endregion

        public void Stop()
        {
            if (mreStop != null)
            {
                // Wakes every caller waiting in CheckVss; those callers take no lock and receive
                // ShutdownInProgress.
                mreStop.Set();
            }

            if (vssSubscriber != null)
            {
                // Removing with a new delegate instance works because delegates compare by target
                // and method.
                vssSubscriber.VssWriterEvent -= new VssWriterEventHandler(HandleMessage);
            }
        }

        public VssParticipation CheckVssParticipation()
        {
            // With no action, a caller that finds a backup running simply waits.
            if (EnlistInVssParticipation(null))
            {
                return new VssParticipation(this);
            }

            return VssParticipation.ShutdownInProgress;
        }

        public VssParticipation CheckVssParticipation(Action action)
        {
            if (EnlistInVssParticipation(action))
            {
                return new VssParticipation(this);
            }

            return VssParticipation.ShutdownInProgress;
        }

        #region IDisposable Members

        public void Dispose()
        {
            Stop();
            // The stop event stays open: work that Stop woke reads it again.
            mrePrepareForBackup.Close();
        }

        #endregion
    }
}
