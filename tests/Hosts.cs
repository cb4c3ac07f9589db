using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Threading;
using Xunit;

using LANDETRO.VSS;
using LANDETRO.VSS.Configuration;

// The writer and the subscriber singletons are shared, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Does the hosts' part as the example does: the writer in the tests' domain (App.config), the
/// application with its published subscriber and listener in a domain of its own.
/// </summary>
public static class Hosts
{
	public static readonly VssWriter Writer;
	public static readonly ApplicationSide Application;

	static Hosts()
	{
		Environment.CurrentDirectory = AppDomain.CurrentDomain.BaseDirectory;

		AppDomainSetup setup = new AppDomainSetup();
		setup.ApplicationBase = AppDomain.CurrentDomain.BaseDirectory;
		setup.ConfigurationFile = Path.Combine(setup.ApplicationBase, "Settings/Application/Application.config");
		AppDomain domain = AppDomain.CreateDomain("Application", null, setup);
		Application = (ApplicationSide)domain.CreateInstanceAndUnwrap(typeof(ApplicationSide).Assembly.FullName, typeof(ApplicationSide).FullName);

		ChannelServices.RegisterChannel(new TcpClientChannel(), false);
		Writer = VssWriter.CreateInstance();
	}
}

/// <summary>
/// The application: publishes its subscriber on a loopback port and works through a listener of
/// component "AppComponent".
/// </summary>
public class ApplicationSide : MarshalByRefObject
{
	private readonly VssWriterSubscriber subscriber;
	private readonly VssWriterListener listener;
	private readonly List<VssEventType> events = new List<VssEventType>();
	private VssWriterEventHandler handler;
	private Thread work;
	private readonly ManualResetEvent release = new ManualResetEvent(false);

	public ApplicationSide()
	{
		Hashtable properties = new Hashtable();
		properties["port"] = 8138;
		properties["bindTo"] = "127.0.0.1";
		ChannelServices.RegisterChannel(new TcpChannel(properties, null, null), false);
		subscriber = VssWriterSubscriber.CreateInstance();
		subscriber.Init(AppDomain.CurrentDomain.BaseDirectory);
		RemotingServices.Marshal(subscriber, "VssWriterSubscriber");

		listener = new VssWriterListener("Application", "AppComponent");
		listener.CheckVssParticipation().Dispose();
	}

	public override object InitializeLifetimeService()
	{
		return null;
	}

	/// <summary>
	/// Starts work on a thread of its own; when hold is set, the work holds its participation until
	/// <see cref="Release"/>. Returns once the work holds it.
	/// </summary>
	public void StartWork(bool hold)
	{
		ManualResetEvent holding = new ManualResetEvent(false);
		release.Reset();
		work = new Thread(delegate()
		{
			using (listener.CheckVssParticipation())
			{
				holding.Set();
				if (hold)
					release.WaitOne(10000);
			}
		});
		work.Start();
		if (hold)
			holding.WaitOne(10000);
	}

	public void Release()
	{
		release.Set();
	}

	public bool WorkDone(int milliseconds)
	{
		return work.Join(milliseconds);
	}

	/// <summary>
	/// Adds a handler that records each event, names the given handle for PrepareBackup and
	/// answers result to the other steps.
	/// </summary>
	public void Attach(string handle, bool result)
	{
		events.Clear();
		handler = delegate(VssEventType e, Guid snapshotId, object args)
		{
			events.Add(e);
			return e == VssEventType.PrepareBackup ? (object)handle : result;
		};
		subscriber.VssWriterEvent += handler;
	}

	public VssEventType[] Detach()
	{
		subscriber.VssWriterEvent -= handler;
		return events.ToArray();
	}
}

/// <summary>
/// An application plug-in: one exclude a section, named after the section.
/// </summary>
public class SectionPlugin : IVssWriterSettings
{
	public List<Component> GetComponents(string section)
	{
		return new List<Component>();
	}

	public List<ExcludeFile> GetExcludeFiles(string section)
	{
		return new List<ExcludeFile> { new ExcludeFile("/plugin", section, false) };
	}
}
