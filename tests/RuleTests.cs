/*
 * Checks single rules of the subscriber, the listener, ComponentCollection, the path helpers,
 * TraceHelper and VssSubscriber directly in the tests' own domain. Each test gets its subscriber
 * through Subscriber(). That helper reads Hosts.Writer so that the Hosts static constructor runs
 * first and sets the working directory where the settings are found. Tests that add handlers
 * remove every one in finally, because subscribers from CreateInstance share state with the other
 * tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

using LANDETRO.VSS;
using LANDETRO.VSS.Configuration;

/// <summary>
/// The rules that the jobs rest on, in the tests' own domain.
/// </summary>
public class RuleTests
{
	private static VssWriterSubscriber Subscriber()
	{
		// the settings are found from the hosts' working directory
		Assert.NotNull(Hosts.Writer);
		return VssWriterSubscriber.CreateInstance();
	}

	[Fact]
	public void ListenerDeclinesUnlistedComponentAndShutsDownAfterStop()
	{
		VssWriterSubscriber subscriber = Subscriber();
		// The listener stands for component "Mine". PrepareForBackup is expected to return no
		// handle when "Mine" is not requested, and one handle when it is.
		using (VssWriterListener listener = new VssWriterListener("Listener", "Mine"))
		{
			listener.CheckVssParticipation().Dispose();

			Assert.Empty(subscriber.PrepareForBackup(Guid.NewGuid(), new List<string> { "Other" }));
			Assert.Single(subscriber.PrepareForBackup(Guid.NewGuid(), new List<string> { "Other", "Mine" }));

			// After Stop, CheckVssParticipation returns the ShutdownInProgress instance itself
			// rather than a new one.
			listener.Stop();
			Assert.Same(VssWriterListener.VssParticipation.ShutdownInProgress, listener.CheckVssParticipation());
		}
	}

	[Fact]
	public void PrepareForBackupKeepsNamedHandlesAndStopsAtAThrowingHandler()
	{
		VssWriterSubscriber subscriber = Subscriber();
		int calls = 0;
		VssWriterEventHandler named = delegate { calls++; return "handle"; };
		VssWriterEventHandler unnamed = delegate { calls++; return ""; };
		VssWriterEventHandler none = delegate { calls++; return null; };
		VssWriterEventHandler throwing = delegate { calls++; throw new InvalidOperationException(); };

		subscriber.VssWriterEvent += named;
		subscriber.VssWriterEvent += unnamed;
		subscriber.VssWriterEvent += none;
		try
		{
			// Of a name, an empty string and null, only the non-empty name is kept.
			Assert.Equal(new[] { "handle" }, subscriber.PrepareForBackup(Guid.NewGuid(), new List<string>()));

			subscriber.VssWriterEvent -= unnamed;
			subscriber.VssWriterEvent -= none;
			// The order is now named, throwing, unnamed. Two calls show that the throwing handler
			// stops the loop before unnamed runs, and the whole result becomes null rather than a
			// partial list.
			subscriber.VssWriterEvent += throwing;
			subscriber.VssWriterEvent += unnamed;
			calls = 0;
			Assert.Null(subscriber.PrepareForBackup(Guid.NewGuid(), new List<string>()));
			Assert.Equal(2, calls);
		}
		finally
		{
			subscriber.VssWriterEvent -= named;
			subscriber.VssWriterEvent -= throwing;
			subscriber.VssWriterEvent -= unnamed;
		}
	}

	[Fact]
	public void StepAndsItsHandlersAndFailsOnAThrowingOne()
	{
		VssWriterSubscriber subscriber = Subscriber();
		int calls = 0;
		VssWriterEventHandler no = delegate { calls++; return false; };
		VssWriterEventHandler yes = delegate { calls++; return true; };
		VssWriterEventHandler throwing = delegate { calls++; throw new InvalidOperationException(); };

		subscriber.VssWriterEvent += yes;
		try
		{
			// A step's handler results are ANDed. With yes, no and yes the result is false, yet
			// three calls show every handler still runs after a false.
			Assert.True(subscriber.Thaw(Guid.NewGuid()));

			subscriber.VssWriterEvent += no;
			subscriber.VssWriterEvent += yes;
			calls = 0;
			Assert.False(subscriber.Freeze(Guid.NewGuid()));
			Assert.Equal(3, calls);

			subscriber.VssWriterEvent -= no;
			// A handler that throws makes the step fail rather than throw.
			subscriber.VssWriterEvent += throwing;
			Assert.False(subscriber.PostSnapshot(Guid.NewGuid()));
		}
		finally
		{
			subscriber.VssWriterEvent -= yes;
			// yes was added twice, so it is removed twice.
			subscriber.VssWriterEvent -= yes;
			subscriber.VssWriterEvent -= throwing;
		}
	}

	[Fact]
	public void ComponentsOfOneNameInAnyCaseMergeTheirFiles()
	{
		Component data = new Component(VSS_COMPONENT_TYPE.VSS_CT_FILEGROUP, "Data", "first");
		data.AddFile("/data", "*.dat", false);
		Component same = new Component(VSS_COMPONENT_TYPE.VSS_CT_DATABASE, "DATA", "second");
		same.AddFile("/more", "*.db", true);
		Component other = new Component(VSS_COMPONENT_TYPE.VSS_CT_FILEGROUP, "Other", "third");

		ComponentCollection collection = new ComponentCollection();
		collection.AddRange(new List<Component> { data, same, other });

		// "Data" and "DATA" merge without regard to case. The merge keeps the first description
		// and appends the files in order, while "Other" stays separate.
		Assert.Equal(2, collection.Components.Count);
		Component merged = collection.Components[0];
		Assert.Equal("first", merged.Description);
		Assert.Equal(new[] { "*.dat", "*.db" }, merged.Files.ConvertAll(f => f.Filename));
		// each file is tagged with the name of the component that added it
		Assert.Equal(new[] { "Data", "DATA" }, merged.Files.ConvertAll(f => f.GroupName));
		// the caller's component keeps its own files
		Assert.Single(data.Files);
	}

	[Fact]
	public void RootPathAndPathCombineStartWithOneSeparator()
	{
		char s = Path.DirectorySeparatorChar;
		// RootPath adds a leading separator only when one is missing: "data" becomes "/data", and
		// "/data" stays as it is. PathCombine("a", "b") gives "/a/b" on Unix.
		Assert.Equal(s + "data", Component.RootPath("data"));
		Assert.Equal(s + "data", Component.RootPath(s + "data"));
		Assert.Equal(s + "a" + s + "b", Component.PathCombine("a", "b"));
	}

	[Fact]
	public void TraceHelperWritesMessageAndEveryInnerException()
	{
		StringWriter output = new StringWriter();
		TextWriter console = Console.Out;
		// Redirects console output so that the trace text can be read back. The finally restores
		// the real console.
		Console.SetOut(output);
		try
		{
			TraceHelper.WriteLine("failed", new Exception("outer", new Exception("inner")), "Test");
		}
		finally
		{
			Console.SetOut(console);
		}

		string text = output.ToString();
		Assert.StartsWith("failed", text);
		Assert.Contains("message: outer", text);
		Assert.Contains("message: inner", text);
	}

	[Fact]
	public void WellKnownClientEntryNamesTheSubscriberType()
	{
		// Whatever the URL, the entry's object type is expected to be VssWriterSubscriber.
		VssSubscriber subscriber = new VssSubscriber("tcp://localhost:8138/VssWriterSubscriber", "App", true);
		Assert.Equal(typeof(VssWriterSubscriber), subscriber.WellKnownClientEntry.ObjectType);
	}
}
