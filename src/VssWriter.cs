namespace LANDETRO.VSS
{
	using System;
	using System.Collections.Generic;
	using System.Configuration;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.Runtime.InteropServices;
	using System.Threading;
	using ML.Svc;

	using LANDETRO.VSS.Configuration;

	/// <summary>
	/// Plug-in hosted by the service. It reports components and excludes to VSS and relays each
	/// backup and restore event to the enabled remote subscribers. Being MarshalByRefObject lets it
	/// be reached across domains.
	/// </summary>
	public class VssWriter : MarshalByRefObject, IServicePlugin, IDisposable
	{
		private const String CATEGORY	      = "VssWriter";
		private const String CATEGORY_ERROR	= "ErrorVssWriter";
		private IVssWriter vssWriter = null;
		private VssWriterSettings vssWriterSettings = null;
		private List<EventWaitHandle> waitHandles = null;
		private List<VssWriterSubscriber> vssWriterSubscribers = null;
		private TimeSpan moduleSynchTimeout;
		private TimeSpan snapshotSafetyTimeout;
		private Timer snapshotWatchdog;
		private TimerCallback snapshotWatchdogCallback;
		private static VssWriter INSTANCE = null;
		private static readonly Object INSTANCE_LOCK = new Object();

		#region public properties
		/// <summary>
		/// The restore method of this VSS writer
		/// </summary>
		public LANDETRO.VSS.Configuration.RestoreMethod RestoreMethod
		{
			// The settings are created at the end of the constructor, so these properties are
			// valid on any constructed writer.
			get { return vssWriterSettings.RestoreMethod; }
		}
		
		/// <summary>
		/// The name of this VSS writer
		/// </summary>
		public string WriterName
		{
			get { return vssWriterSettings.WriterName; }
		}

		/// <summary>
		/// Gets the ID of this VSS writer
		/// </summary>
		public Guid WriterId
		{
			get { return vssWriterSettings.WriterId; }
		}
		#endregion

		#region Constructors and destructor
		/// <summary>
		/// Constructor
		/// </summary>
		public VssWriter()
		{
			Trace.WriteLine("Creating VSSWriter instance.", CATEGORY);

			// remember the instance so that all subscribers will reference this (from the same domain)
			INSTANCE = this;

			waitHandles = new List<EventWaitHandle>();
			vssWriterSubscribers = new List<VssWriterSubscriber>();

			// find out the safety timeout
			int iSafetyTimeout = 0;
			// A negative value means seconds and a positive one means minutes. A missing,
			// unparseable or zero value falls back to 30 minutes. For example, -90 gives 90
			// seconds, 15 gives 15 minutes, and "abc" gives 30 minutes.
			int.TryParse(ConfigurationManager.AppSettings["VSSSafetyTimeout"], out iSafetyTimeout);
			if (iSafetyTimeout < 0)
			{
				// spec. in seconds
				snapshotSafetyTimeout = TimeSpan.FromSeconds(-1 * iSafetyTimeout);
				Trace.WriteLine(string.Format("VSS operation ssafety timeout is set to {0} seconds.", snapshotSafetyTimeout.TotalSeconds), CATEGORY);
			}
			else
			{	
				// configure the safety watch - minutes (default is 30 minutes)
				if (iSafetyTimeout == 0)
					iSafetyTimeout = 30;
				else
					Trace.WriteLine(string.Format("VSS operation ssafety timeout is set to {0} minutes.", iSafetyTimeout), CATEGORY);
				snapshotSafetyTimeout = TimeSpan.FromMinutes(iSafetyTimeout);
			}

			snapshotWatchdogCallback = new TimerCallback(Event_SnapshotWatchdogCallback);
			// An infinite due time and period create the timer disarmed. It only fires once Change
			// gives it a non-negative due time.
			snapshotWatchdog         = new Timer(snapshotWatchdogCallback, null, Timeout.Infinite, Timeout.Infinite);

			// configure the synch timeout
			int iSynchTimeout = 0;
			// A missing, unparseable, zero or negative value falls back to 300 seconds. For
			// example, 120 gives two minutes.
			int.TryParse(ConfigurationManager.AppSettings["SynchTimeout"], out iSynchTimeout);
			if (iSynchTimeout <= 0)
				iSynchTimeout = 300;
			else
				Trace.WriteLine(string.Format("Synch timeout is set to {0} seconds.", iSynchTimeout), CATEGORY);
			moduleSynchTimeout = TimeSpan.FromSeconds(iSynchTimeout);

			// now, fill in the configuration object
			vssWriterSettings = new VssWriterSettings();
		}

		// singleton pattern...
		/// <summary>
		/// Get a single <see cref="VssWriter"/> instance
		/// </summary>
		/// <returns>Static instance</returns>
		public static VssWriter CreateInstance()
		{
			// Check and creation happen under one lock, so concurrent callers share a single
			// writer.
			lock (INSTANCE_LOCK)
			{
				if (INSTANCE == null)
					INSTANCE = new VssWriter();
				return INSTANCE;
			}
		}

		/// <summary>
		/// <see cref="Object.ToString()"/>
		/// </summary>
		/// <returns><see cref="String"/> built up from the 
		/// writerId and the current domain</returns>
		public override string ToString()
		{
			// The writer id is placed first, although it is argument {1}.
			return String.Format("VssWriter:[{1}], Domain:[{0}]", AppDomain.CurrentDomain.FriendlyName, WriterId);
		}
		#endregion

		/// <summary>
		/// A null lease never expires, so remote proxies to this object stay valid for the life of
		/// the domain.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			// we will handle this
			return null;
		}

		#region VssWriter components identification
		// IVssWriter implementation
		public VssIdentifyMetadata Identify()
		{
			Trace.WriteLine(">>Identify", CATEGORY);

			VssIdentifyMetadata metadata = new VssIdentifyMetadata();

			try
			{
				ComponentCollection components      = new ComponentCollection();
				List<ExcludeFile>   excludes        = new List<ExcludeFile>();
				// start with the default component
				components.AddRange(vssWriterSettings.Components);

				excludes.AddRange(vssWriterSettings.ExcludeFiles);
				
				// now iterate each component through its registered subscribers
				if (vssWriterSettings.Subscribers != null && vssWriterSettings.Subscribers.Count > 0)
				{
					VssWriterSubscriber subscriber;
					foreach (VssSubscriber sd in vssWriterSettings.Subscribers)
					{
						if (sd.Enabled)
						{
							try
							{
								// Activator.GetObject only builds a proxy. An unreachable
								// subscriber shows up on the first member access as a
								// RemotingException, which is caught below so the other
								// subscribers are still asked.
								subscriber = (VssWriterSubscriber)Activator.GetObject(typeof(VssWriterSubscriber), sd.URL);
								// get the components from the subscribers...
								List<Component> cmps = subscriber.Components;
								if (cmps != null && cmps.Count > 0)
									components.AddRange(cmps);
								List<ExcludeFile> xfs = subscriber.ExcludeFiles;
								if (xfs != null && xfs.Count > 0)
									excludes.AddRange(xfs);
							}
							catch (System.Runtime.Remoting.RemotingException ex)
							{
								Trace.WriteLine("warning: Cannot connect to Subscriber server to identify - " + ex.Message, CATEGORY);
							}
						}
					}// foreach
				}// if subscribers != null && subscribers.Count > 0

				// If anything above throws before these assignments, the empty metadata object is
				// returned instead of an error.
				metadata.Components = components.Components;
				metadata.ExcludeFiles = excludes;
			}
			catch(Exception ex)
			{
				Trace.WriteLine("error: Identify failed - " + ex.Message, CATEGORY);
				TraceHelper.WriteLine("error: Identify failed", ex, CATEGORY_ERROR);
			}

			Trace.WriteLine("<<Identify", CATEGORY);
			return metadata;
		}
		#endregion

		#region VSS Snapshot events
		/// <summary>
		/// Prepare for backup of this writer at a later stage
		/// </summary>
		/// <param name="snapshotId">The ID of the Snapshot set</param>
		/// <param name="componentsNames">A <list type="string" /> of components names</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool PrepareBackup(Guid snapshotId, List<string> componentsNames)
		{
			Trace.WriteLine(String.Format(">>PrepareBackup:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				// Both lists are emptied per backup so that proxies and handles from an earlier
				// snapshot set are not reused.
				waitHandles.Clear();
				vssWriterSubscribers.Clear();

				// start the watchdog
				snapshotWatchdog.Change(snapshotSafetyTimeout, Timeout.InfiniteTimeSpan);

				if (vssWriterSettings.Subscribers != null && vssWriterSettings.Subscribers.Count > 0)
				{
					VssWriterSubscriber subscriber;
					List<String> lstSubscriberHandles;
					foreach (VssSubscriber sd in vssWriterSettings.Subscribers)
					{
						if (sd.Enabled)
						{		
							try
							{
								subscriber = (VssWriterSubscriber)Activator.GetObject(typeof(VssWriterSubscriber), sd.URL);
								// The proxy is listed before PrepareForBackup is called. A
								// subscriber whose prepare call throws a RemotingException still
								// receives the later snapshot and restore events.
								vssWriterSubscribers.Add(subscriber);
							
								// get the handles created for this shadowcopy
								lstSubscriberHandles = subscriber.PrepareForBackup(snapshotId, componentsNames);
								// let's register them...
								if (lstSubscriberHandles != null)
								{
									Trace.WriteLine(String.Format("Received {0} handles: ", lstSubscriberHandles.Count), CATEGORY);
							
									foreach(string handle in lstSubscriberHandles)
									{
										Trace.WriteLine(string.Format(" Handle named [{0}]", string.IsNullOrEmpty(handle) ? "NO NAME" : handle), CATEGORY);
										try
										{
											// Null or empty names are logged and skipped. A
											// failure creating one handle skips only that handle.
											if (string.IsNullOrEmpty(handle))
											{
												Trace.WriteLine("    This will be skipped - reason: invalid name", CATEGORY);
											}
											else
											{
												// initial state of the handle has to be non signal
												EventWaitHandle eventHandle = new EventWaitHandle(false, EventResetMode.ManualReset, handle);
												waitHandles.Add(eventHandle);
											}
										}
										catch(Exception ex)
										{
											Trace.WriteLine(String.Format("    Failed to add handle. reason: {0}", ex.Message), CATEGORY);
											TraceHelper.WriteLine("error: PrepareBackup.", ex, CATEGORY_ERROR);
										}
									}// foreach
								}//if lstSubscriberHandles != null
							}
							catch (System.Runtime.Remoting.RemotingException ex)
							{
								Trace.WriteLine("warning: Cannot connect to Subscriber server to prepare for backup - " + ex.Message, CATEGORY);
							}
						}// if (sd.Enabled)
					}// foreach
				}
				else
					Trace.WriteLine("No subscribers.", CATEGORY);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("error: PrepareBackup failed - {0}", ex.Message), CATEGORY);
				TraceHelper.WriteLine("error: PrepareBackup failed.", ex, CATEGORY_ERROR);
				result = false;
			}
			
			Trace.WriteLine(String.Format("<<PrepareBackup:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}

		/// <summary>
		/// Event signaling the preparation for snapshot of some volumes
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		/// <remarks>In this step the writer can request more time by setting the appropriate flags to the info object</remarks>
		public bool PrepareSnapshot(Guid snapshotId)
		{
			Trace.WriteLine(String.Format(">>PrepareSnapshot:{0}", snapshotId.ToString()), CATEGORY);
			
			bool result = true;
			try
			{
				// Subscribers are told to prepare before the wait, giving them the chance to
				// signal the handles registered in PrepareBackup.
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.PrepareSnapshot(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during prepare snapshot- " + ex.Message, CATEGORY);
					}
				}// foreach

				// Let's wait on the handles previously prepared at the backup level
				Trace.WriteLine(String.Format("Found {0} registered handles.", waitHandles.Count), CATEGORY);
				if (waitHandles.Count > 0)
				{
					// now wait...
					result &= WaitHandle.WaitAll(waitHandles.ToArray(), moduleSynchTimeout, false);
				}

			}
			catch(Exception ex)
			{
				result = false;
				Trace.WriteLine("error: Prepare for snapshot failed - " + ex.Message, CATEGORY);
				TraceHelper.WriteLine("error: Prepare for snapshot failed.", ex, CATEGORY_ERROR);
			}
			
			Trace.WriteLine(String.Format("<<PrepareSnapshot:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}

		/// <summary>
		/// Event signaling that the applications need to be frozen
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		/// <remarks>In this step the writer can request more time by setting the appropriate flags to the info object</remarks>
		public bool Freeze(Guid snapshotId)
		{
			Trace.WriteLine(String.Format(">>Freeze:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.Freeze(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during freeze - " + ex.Message, CATEGORY);
					}
				}// foreach
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("error: Freeze Event failed - {0}", ex.Message), CATEGORY);
				TraceHelper.WriteLine("error: Freeze Event failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<Freeze:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}
			
		/// <summary>
		/// Event signaling that the applications can be thawed
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool Thaw(Guid snapshotId)
		{
			Trace.WriteLine(string.Format(">>Thaw:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.Thaw(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during thaw - " + ex.Message, CATEGORY);
					}
				}// foreach

				// stop the watchdog
				snapshotWatchdog.Change(Timeout.Infinite, Timeout.Infinite);

				// cleanup
				CleanResources(snapshotId);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("error: Failed while Thawing - {0}", ex.Message), CATEGORY_ERROR);
				TraceHelper.WriteLine("error: Failed while Thawing.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<Thaw:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}
		
		/// <summary>
		/// Event signaling the successfull creation of the snapshots
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool PostSnapshot(Guid snapshotId)
		{
			Trace.WriteLine(string.Format(">>PostSnapshot:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.PostSnapshot(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during post snapshot- " + ex.Message, CATEGORY);
					}
				}// foreach
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("error: PostSnapshot Event failed - {0}", ex.Message), CATEGORY);
				TraceHelper.WriteLine("error: PostSnapshot Event failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<PostSnapshot:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}

		/// <summary>
		/// Event signaling the cancellation of the snapshot
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool Abort(Guid snapshotId)
		{
			Trace.WriteLine(string.Format(">>Abort:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				// stop the watchdog
				snapshotWatchdog.Change(Timeout.Infinite, Timeout.Infinite);
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.Abort(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during Abort - " + ex.Message, CATEGORY);
					}
				}// foreach

				// cleanup
				CleanResources(snapshotId);
			}
			catch(Exception ex)
			{
				Trace.WriteLine(string.Format("error: Abort Event failed - {0}", ex.Message), CATEGORY);
				TraceHelper.WriteLine("error: Abort Event failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<Abort:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}
		
		/// <summary>
		/// Event signaling that the backup ended (writer can free resources)
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool BackupComplete(Guid snapshotId)
		{
			Trace.WriteLine(string.Format(">>BackupComplete:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.BackupComplete(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during backup complete - " + ex.Message, CATEGORY);
					}
				}// foreach
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("error: BackupComplete failed - {0}", ex.Message), CATEGORY_ERROR);
				TraceHelper.WriteLine("error: BackupComplete failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<BackupComplete:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}
		
		/// <summary>
		/// Event signaling the notification about the need to temporarily shut down the machine for the backup process
		/// </summary>
		/// <param name="snapshotId"><see cref="Guid"/> identifying the snapshot creation process</param>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool BackupShutdown(Guid snapshotId)
		{
			Trace.WriteLine(string.Format(">>BackupShutdown:{0}", snapshotId.ToString()), CATEGORY);

			bool result = true;
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.BackupShutdown(snapshotId);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during backup shutdown - " + ex.Message, CATEGORY);
					}
				}// foreach
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("error: BackupShutdown failed - {0}", ex.Message), CATEGORY_ERROR);
				TraceHelper.WriteLine("error: BackupShutdown failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<BackupShutdown:{0}-{1}", snapshotId.ToString(), (result ? 1 : 0)), CATEGORY);
			return result;
		}
		#endregion

		#region VSS Restore events
		/// <summary>
		/// Event signaling the start of a restore process
		/// </summary>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool PreRestore()
		{
			Trace.WriteLine(">>PreRestore", CATEGORY);

			bool result = true;
			try
			{
				// Restore events go to the proxies collected by the last PrepareBackup. If none
				// were collected, result stays true.
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.PreRestore();
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during pre restore - " + ex.Message, CATEGORY);
					}
				}// foreach
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("error: PreRestore failed - {0}", ex.Message), CATEGORY_ERROR);
				TraceHelper.WriteLine("error: PreRestore failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<PreRestore: {0}", (result ? 1 : 0)), CATEGORY);
			return result;
		}
		/// <summary>
		/// Event signaling the end of a restore process
		/// </summary>
		/// <returns><see cref="Boolean.True"/> on success,<see cref="Boolean.False"/> otherwise</returns>
		public bool PostRestore()
		{
			Trace.WriteLine(">>PostRestore", CATEGORY);

			bool result = true;
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						result &= subscriber.PostRestore();
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during post restore - " + ex.Message, CATEGORY);
					}
				}// foreach
			}
			catch(Exception ex)
			{
				Trace.WriteLine(String.Format("error: PostRestore failed - {0}", ex.Message), CATEGORY_ERROR);
				TraceHelper.WriteLine("error: PostRestore failed.", ex, CATEGORY_ERROR);
				result = false;
			}

			Trace.WriteLine(String.Format("<<PostRestore: {0}", (result ? 1 : 0)), CATEGORY);
			return result;
		}
		#endregion

		#region Support methods
		/// <summary>
		/// Callback from the Watchdog timer
		/// </summary>
		/// <param name="state">The state of the timer</param>
		private void Event_SnapshotWatchdogCallback(object state)
		{
			// This runs on a thread-pool thread. No snapshot id is kept, so Guid.Empty is passed
			// to the subscribers and to the cleanup.
			Trace.WriteLine(String.Format("Forcing abort on current operation as is taking more than the safety time allocated ({0} minutes)", snapshotSafetyTimeout.TotalMinutes), CATEGORY);
			try
			{
				foreach (IVssWriterSubscriber subscriber in vssWriterSubscribers)
				{
					try
					{
						// force the sunscribers to abort...
						subscriber.ForceAbort(Guid.Empty);
					}
					catch (System.Runtime.Remoting.RemotingException ex)
					{
						Trace.WriteLine("warning: Cannot connect to Subscriber server during force abort - " + ex.Message, CATEGORY);
					}
				}// foreach

				// cleanup
				CleanResources(Guid.Empty);
			}
			catch (Exception ex)
			{
				Trace.WriteLine(String.Format("error: Failed during force abort - {0}", ex.Message), CATEGORY);
				TraceHelper.WriteLine("error: Failed during force abort.", ex, CATEGORY_ERROR);				
			}
		}

		/// <summary>
		/// Cleans up the resources used by the process
		/// </summary>
		/// <param name="snapshotId">The Id of the VSS snapshot</param>
		private void CleanResources(Guid snapshotId)
		{
			// Each event is reset and closed before the list is cleared, so a named event still
			// open elsewhere starts nonsignaled for the next snapshot. A failing Reset is logged and
			// the remaining handles are still reset. snapshotId is used only in the log message.
			if (waitHandles.Count > 0)
			{
				Trace.WriteLine("Calling <reset> for each handle.", CATEGORY);
				foreach(EventWaitHandle eventHandle in waitHandles)
				{
					try
					{
						eventHandle.Reset();
						eventHandle.Close();
					}
					catch (Exception ex)
					{
						Trace.WriteLine(String.Format("error: CleanResources - {0}", ex.Message), CATEGORY);
						TraceHelper.WriteLine("error: Clean Resources", ex, CATEGORY_ERROR);
					}
				}
				// purge the handles
				waitHandles.Clear();
			}
			else
			{
				Trace.WriteLine(String.Format("warning: Clean resources. No handles found for snapshot {0}.", snapshotId.ToString()), CATEGORY);
			}
		}
		#endregion 

		#region IDisposable Members
		protected virtual void Dispose(bool disposing)
		{
			// Only the loaded bridge is disposed. Without a bridge there is nothing to release.
			if (disposing && vssWriter != null)
			{
				vssWriter.Dispose();
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}    
		#endregion

		#region IServicePlugin implementation
		public String GetPluginName()
		{
			return "LANDETRO VssWriter";
		}

		public Boolean Init(IServiceHost host)
		{
			Trace.WriteLine("Init.", CATEGORY);
			return true;
		}

		public Boolean Start()
		{
			Trace.WriteLine("Start", CATEGORY);
			bool disabledVSS = false;
			// A missing or unparseable DisableVSS value parses as false, so VSS is enabled by
			// default.
			bool.TryParse(ConfigurationManager.AppSettings["DisableVSS"], out disabledVSS);

			if (disabledVSS)
			{
				Trace.WriteLine("VSS is not enabled.", CATEGORY);
			}
			else
			{
				try
				{
					// A 4-byte pointer means a 32-bit process.
					bool is32BitsProcess = (IntPtr.Size == 4);
					string vssBridgeModule = "LANDETRO.VSS.Writer";

					OperatingSystem os = Environment.OSVersion;
					// Windows XP and up...
					if (os.Platform == PlatformID.Win32NT && ((os.Version.Major == 5 && os.Version.Minor > 0) || (os.Version.Major > 5)))
					{
						Trace.WriteLine(string.Format("OS [{0}] version: {1}", (is32BitsProcess ? "x86" : "x64"), os.VersionString), CATEGORY);
						if (is32BitsProcess)
						{
							// A 32-bit process on 5.1 loads the _xp bridge, and on 5.2 or later
							// the plain one. For example, 6.1 gives "LANDETRO.VSS.Writer.dll". A
							// 64-bit process always loads the _x64 bridge.
							if (os.Version.Major == 5 && os.Version.Minor == 1)
								// Windows XP
								vssBridgeModule = String.Format("{0}_xp.dll", vssBridgeModule);
							else
								// Windows 2003 and up
								vssBridgeModule = String.Format("{0}.dll", vssBridgeModule);
						}
						else
						{
							vssBridgeModule = String.Format("{0}_x64.dll", vssBridgeModule);
						}
					}
					else
					{
						// older or non-NT platforms are not supported
						Trace.WriteLine(string.Format("warning: VSS is not supported on this platform ({0}).", os.VersionString), CATEGORY);

						vssBridgeModule = string.Empty;
					}

					if (!string.IsNullOrEmpty(vssBridgeModule))
					{
						// load the helper library
						Trace.WriteLine(string.Format("Loading [{0}]...", Path.GetFullPath(vssBridgeModule)), CATEGORY);
						
						try
						{
							// The relative name is resolved against the current directory, which
							// is the path logged above.
							Assembly asm = Assembly.LoadFrom(vssBridgeModule);
							// The bridge type is looked up by this bare name. If it is not found,
							// vssWriter stays null.
							Type type = asm.GetType("CVssWriterBridgeHelper");
							if (type != null)
							{
								vssWriter = (IVssWriter)Activator.CreateInstance(type);
								vssWriter.Initialize();
								Trace.WriteLine("VSS initialised.", CATEGORY);
							}
							else
								Trace.WriteLine("error: Cannot find class [CVssWriterBridgeHelper].", CATEGORY);
						}
						catch(FileNotFoundException fex)
						{
							Trace.WriteLine(string.Format("error: [fex] {0}", fex.Message), CATEGORY);
						}
						catch(Exception ex)
						{
							Trace.WriteLine(string.Format("error: [ex] {0}", ex.Message), CATEGORY);
						}
					}
				}
				catch (Exception ex)
				{
					String message = string.Format("warning: Failed to initialise VSS - {0}", ex.Message);
					Trace.WriteLine(message, CATEGORY);					
					Trace.WriteLine(message, CATEGORY_ERROR);
				}
			}
			// Start reports success even when the bridge could not be loaded, so a VSS failure
			// does not stop the host.
			return true;
		}

		public void Stop()
		{
			// Uninitialize runs only if Start created the bridge.
			if (vssWriter != null)
				vssWriter.Uninitialize();
		}
		#endregion
	}
}
