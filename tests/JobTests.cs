/*
 * Runs each backup and restore job through the writer and the application domain that Hosts
 * builds, and asserts what the writer returns at each step. The writer calls go in the order the
 * example uses: PrepareBackup, PrepareSnapshot, Freeze, Thaw, PostSnapshot, BackupComplete and
 * BackupShutdown, or Abort. All tests share Hosts.Writer and Hosts.Application, and the assembly
 * attribute keeps tests from running at once. Several tests therefore end with Abort or Detach so
 * that no job or handler stays behind for the next test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

using LANDETRO.VSS;
using LANDETRO.VSS.Configuration;

/// <summary>
/// One test a job, through the writer and the application as the hosts join them.
/// </summary>
public class JobTests
{
	private static readonly VssWriter writer = Hosts.Writer;
	private static readonly ApplicationSide application = Hosts.Application;
	/// <summary>
	/// Passed to PrepareBackup. It names the component the application's listener was created with,
	/// so the application takes part in these jobs.
	/// </summary>
	private static readonly List<string> appComponent = new List<string> { "AppComponent" };

	[Fact]
	public void PluginLifeStartsWithoutBridgeOnThisPlatform()
	{
		Assert.Equal("LANDETRO VssWriter", writer.GetPluginName());
		Assert.True(writer.Init(null));
		Assert.True(writer.Start());
		writer.Stop();
		writer.Dispose();
	}

	[Fact]
	public void IdentifyMergesSettingsPluginsAndEnabledReachableSubscribers()
	{
		VssIdentifyMetadata metadata = writer.Identify();

		Assert.Equal(new[] { "Shared", "AppComponent" }, metadata.Components.Select(c => c.Name));
		// the writer's file, its plug-in once per enabled service name, then the application's
		// file and plug-in (no subscribers there: empty section); "Far" is unreachable and "Off"
		// is disabled, so neither adds anything.
		Assert.Equal(new[] { "*.tmp", "Far", "App", "*.log", "" }, metadata.ExcludeFiles.Select(x => x.Filename));

		// a subscriber built again, as remoting activation builds it, answers from the same settings
		Assert.Equal(VssWriterSubscriber.CreateInstance().ExcludeFiles.Count, new VssWriterSubscriber().ExcludeFiles.Count);
	}

	[Fact]
	public void BackupWaitsForHeldWorkAndHoldsNewWorkUntilThaw()
	{
		// StartWork(true) returns only once the work thread holds its participation.
		// PrepareSnapshot is then expected to block, not finishing within 500 ms, until Release
		// lets the work end.
		Guid id = Guid.NewGuid();
		application.StartWork(true);
		Assert.True(writer.PrepareBackup(id, appComponent));

		Task<bool> prepare = Task.Run(() => writer.PrepareSnapshot(id));
		Assert.False(prepare.Wait(500));
		application.Release();
		Assert.True(prepare.Wait(5000) && prepare.Result);
		Assert.True(application.WorkDone(5000));

		Assert.True(writer.Freeze(id));
		// After Freeze, new work is expected to wait, not done within 300 ms, and to finish only
		// after Thaw.
		application.StartWork(false);
		Assert.False(application.WorkDone(300));
		Assert.True(writer.Thaw(id));
		Assert.True(application.WorkDone(5000));

		Assert.True(writer.PostSnapshot(id));
		Assert.True(writer.BackupComplete(id));
		Assert.True(writer.BackupShutdown(id));
	}

	[Fact]
	public void PrepareSnapshotFailsWhenANamedHandleIsNeverSet()
	{
		Guid id = Guid.NewGuid();
		// The application's handler names "never-set-" plus the id as its handle on PrepareBackup.
		// Nothing sets that handle, so PrepareSnapshot is expected to fail. The finally removes
		// the handler and aborts the job.
		application.Attach("never-set-" + id, true);
		try
		{
			Assert.True(writer.PrepareBackup(id, appComponent));
			Assert.False(writer.PrepareSnapshot(id));
		}
		finally
		{
			application.Detach();
			writer.Abort(id);
		}
	}

	[Fact]
	public void AbortEndsParticipationAndCleansHandles()
	{
		Guid id = Guid.NewGuid();
		Assert.True(writer.PrepareBackup(id, appComponent));
		Assert.True(writer.PrepareSnapshot(id));
		Assert.True(writer.Abort(id));

		// no handle is left to wait on, and new work does not wait
		Assert.True(writer.PrepareSnapshot(id));
		application.StartWork(false);
		Assert.True(application.WorkDone(1000));
	}

	[Fact]
	public void WatchdogForceAbortsABackupLeftPastTheSafetyTimeout()
	{
		Guid id = Guid.NewGuid();
		Assert.True(writer.PrepareBackup(id, appComponent));
		DateTime deadline = DateTime.Now.AddSeconds(10);
		// Calls Freeze every 200 ms for at most 10 s, for as long as it succeeds. The test expects
		// the watchdog to end the job within that time, after which Freeze and Abort on this id
		// return false.
		while (writer.Freeze(id) && DateTime.Now < deadline)
			Thread.Sleep(200);

		Assert.False(writer.Freeze(id));
		Assert.False(writer.Abort(id));

		// A new id then runs normally, so the forced abort leaves the writer able to take new
		// jobs.
		id = Guid.NewGuid();
		Assert.True(writer.PrepareBackup(id, appComponent));
		Assert.True(writer.PrepareSnapshot(id));
		Assert.True(writer.Abort(id));
	}

	[Fact]
	public void RestoreStepsReachTheSubscribersHandlers()
	{
		Guid id = Guid.NewGuid();
		writer.PrepareBackup(id, appComponent);
		writer.Abort(id);

		// With a null handle and false as the answer, the handler makes both restore steps fail.
		// Detach returns the events it recorded, in order.
		application.Attach(null, false);
		bool pre = writer.PreRestore();
		bool post = writer.PostRestore();
		Assert.Equal(new[] { VssEventType.PreRestore, VssEventType.PostRestore }, application.Detach());
		Assert.False(pre);
		Assert.False(post);

		// "Far", listed first, answers false and the application true: the steps still fail
		VssWriterSubscriber far = VssWriterSubscriber.CreateInstance();
		VssWriterEventHandler no = delegate { return false; };
		far.VssWriterEvent += no;
		// Publishes "far" on port 8139 for these calls only. The finally disconnects it and
		// unregisters the channel, so later tests find nothing there again.
		TcpServerChannel channel = new TcpServerChannel(new Hashtable { { "name", "Far" }, { "port", 8139 }, { "bindTo", "127.0.0.1" } }, null);
		ChannelServices.RegisterChannel(channel, false);
		RemotingServices.Marshal(far, "VssWriterSubscriber");
		try
		{
			Assert.False(writer.PreRestore());
			Assert.False(writer.PostRestore());
		}
		finally
		{
			RemotingServices.Disconnect(far);
			ChannelServices.UnregisterChannel(channel);
			far.VssWriterEvent -= no;
		}
	}

	[Fact]
	public void RestoreWithoutSubscribersSucceeds()
	{
		// A writer made with new that never started a job is expected to pass both restore steps.
		// The using disposes it.
		using (VssWriter fresh = new VssWriter())
		{
			Assert.True(fresh.PreRestore());
			Assert.True(fresh.PostRestore());
		}
	}

	[Fact]
	public void MissingSettingsFileThrows()
	{
		string current = Environment.CurrentDirectory;
		// The settings are found from the current directory, so in the temp folder the test
		// expects construction to throw. The finally restores the directory, because the other
		// tests depend on it.
		Environment.CurrentDirectory = Path.GetTempPath();
		try
		{
			Assert.ThrowsAny<IOException>(() => new VssWriterSettings());
		}
		finally
		{
			Environment.CurrentDirectory = current;
		}
	}
}
