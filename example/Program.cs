// Stands in for the hosts that this library needs and that are not on this machine: the ML.Svc
// service host that loads the VssWriter plug-in, the ML.Remoting host inside one application that
// publishes its VssWriterSubscriber, and VSS's requester that drives the writer.
// Usage: mono Example.exe [component ...]   (all identified components when none is given)
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;

using LANDETRO.VSS;
using LANDETRO.VSS.Configuration;

public static class Program
{
	// the port of the subscriber's URL in Writer/VssWriterSettings.xml
	private const int PORT = 8137;

	// the application's side, one set in its own domain
	private static VssWriterSubscriber subscriber;
	private static VssWriterListener listener;
	private static Thread work;

	public static int Main(string[] args)
	{
		// the hosts run from their own folder, where the settings are
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

		// Mono shares named events only inside one process, so the two sides are domains of one process.
		AppDomain application = CreateDomain("Application", "Application/Application.config");
		application.DoCallBack(StartApplication);

		// the service host: loads the plug-in in a domain of its own
		AppDomain service = CreateDomain("Service", "Writer/Writer.config");
		service.DoCallBack(RegisterClientChannel);
		VssWriter writer = (VssWriter)service.CreateInstanceAndUnwrap("LANDETRO.VSS", typeof(VssWriter).FullName);
		Console.WriteLine("Host: loaded plug-in [{0}]", writer.GetPluginName());
		writer.Init(null);
		writer.Start();

		// VSS's requester
		VssIdentifyMetadata metadata = writer.Identify();
		List<string> names = new List<string>(args);
		foreach (Component component in metadata.Components)
		{
			Console.WriteLine("Component [{0}]: {1}", component.Name, component.Description);
			foreach (IncludeFile file in component.Files)
				Console.WriteLine("  file: {0}", Path.Combine(file.Path, file.Filename));
			if (args.Length == 0)
				names.Add(component.Name);
		}
		foreach (ExcludeFile exclude in metadata.ExcludeFiles)
			Console.WriteLine(exclude);

		Guid snapshotId = Guid.NewGuid();
		Console.WriteLine("Backup of [{0}]", string.Join(", ", names.ToArray()));
		bool ok = Step("PrepareBackup", writer.PrepareBackup(snapshotId, names))
			&& Step("PrepareSnapshot", writer.PrepareSnapshot(snapshotId))
			&& Step("Freeze", writer.Freeze(snapshotId));
		if (ok)
		{
			// the application goes on working while the snapshot is taken
			application.DoCallBack(StartWork);
			ok = Step("Thaw", writer.Thaw(snapshotId));
			application.DoCallBack(EndWork);
		}
		ok = ok && Step("PostSnapshot", writer.PostSnapshot(snapshotId))
			&& Step("BackupComplete", writer.BackupComplete(snapshotId))
			&& Step("BackupShutdown", writer.BackupShutdown(snapshotId));
		if (!ok)
			Step("Abort", writer.Abort(snapshotId));

		bool restored = Step("PreRestore", writer.PreRestore()) & Step("PostRestore", writer.PostRestore());

		writer.Stop();
		writer.Dispose();
		application.DoCallBack(StopApplication);
		return ok && restored ? 0 : 1;
	}

	private static AppDomain CreateDomain(string name, string configurationFile)
	{
		AppDomainSetup setup = new AppDomainSetup();
		setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
		setup.ConfigurationFile = Path.Combine(setup.ApplicationBase, configurationFile);
		return AppDomain.CreateDomain(name, null, setup);
	}

	private static bool Step(string name, bool result)
	{
		Console.WriteLine("Requester: {0} {1}", name, result);
		return result;
	}

	private static void RegisterClientChannel()
	{
		ChannelServices.RegisterChannel(new TcpClientChannel(), false);
	}

	private static void StartApplication()
	{
		Hashtable properties = new Hashtable();
		properties["port"] = PORT;
		properties["bindTo"] = "127.0.0.1";
		ChannelServices.RegisterChannel(new TcpChannel(properties, null, null), false);
		subscriber = VssWriterSubscriber.CreateInstance();
		subscriber.Init(AppDomain.CurrentDomain.BaseDirectory);
		RemotingServices.Marshal(subscriber, "VssWriterSubscriber");

		listener = new VssWriterListener("Application", "ApplicationData");
		using (listener.CheckVssParticipation())
			Console.WriteLine("Application: ready");
	}

	private static void StartWork()
	{
		ManualResetEvent waiting = new ManualResetEvent(false);
		work = new Thread(delegate()
		{
			using (listener.CheckVssParticipation(delegate { Console.WriteLine("Application: work waits for the snapshot"); waiting.Set(); }))
				Console.WriteLine("Application: work done");
		});
		work.Start();
		// back to the requester once the work waits, or is done when the application takes no part
		while (work.IsAlive && !waiting.WaitOne(10)) { }
	}

	private static void EndWork()
	{
		work.Join();
	}

	private static void StopApplication()
	{
		listener.Dispose();
		subscriber.UnInit();
	}
}
