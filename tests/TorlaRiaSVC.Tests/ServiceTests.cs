using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NamedPipeWrapper;
using TorlaRia;
using TorlaRiaSVC;
using Xunit;

namespace TorlaRiaSVC.Tests
{
	/// <summary>
	/// The service as the service control manager drives it (OnStart, Stop), with its own pipe client and
	/// once-a-second watchdog. The Processor it starts is a harmless script put beside the service under the
	/// Processor's file name: it only notes its arguments in a file. The Processor's pipe end is a
	/// NamedPipeServer doing what 009's IpcSetup/OnClientConnected do.
	/// </summary>
	public class ServiceTests : IDisposable
	{
		readonly string dir = Path.Combine(Path.GetTempPath(), "svctest_" + Guid.NewGuid().ToString("N"));
		readonly string processor = Path.Combine(AppContext.BaseDirectory, App.FMPROCESSOR_FILENAME);
		readonly string started;
		readonly TestService svc;

		class TestService : Service1
		{
			public readonly ManualResetEventSlim Stopped = new ManualResetEventSlim();
			public void Begin() => OnStart(new string[0]);
			protected override void OnStop() { base.OnStop(); Stopped.Set(); }
		}

		public ServiceTests()
		{
			Directory.CreateDirectory(dir);
			started = Path.Combine(dir, "started");
			Environment.SetEnvironmentVariable("ALLUSERSPROFILE", dir);	// the service's log folder
			File.WriteAllText(processor, $"#!/bin/sh\necho \"$@\" >> '{started}'\n");
			Process.Start("chmod", $"+x \"{processor}\"").WaitForExit();
			svc = new TestService();
		}

		public void Dispose()
		{
			if (!svc.Stopped.IsSet)
				svc.Stop();
			File.Delete(processor);
			try { Directory.Delete(dir, true); } catch { }
		}

		static bool WaitFor(Func<bool> condition, int seconds)
		{
			for (var sw = Stopwatch.StartNew(); sw.Elapsed.TotalSeconds < seconds; Thread.Sleep(50))
				if (condition())
					return true;
			return condition();
		}

		/// <summary>A Processor's pipe end: on each connection it says it is alive, and it notes what it is sent.</summary>
		static NamedPipeServer<IpcMessage> StartProcessorPipe(BlockingCollection<IpcMessage> received)
		{
			var server = new NamedPipeServer<IpcMessage>(App.pipeName, null);
			server.ClientConnected += c => c.PushMessage(new IpcMessage { senderUID = App.PROCESSOR_UID, Id = (int)IpcCmd.Pr2All_Alive, Text = "s" });
			server.ClientMessage += (c, m) => received.Add(m);
			server.Start();
			return server;
		}

		[Fact]
		public void ServiceHearsTheProcessorAgainAfterItsRestartAndAsksItToQuit()
		{
			var received = new BlockingCollection<IpcMessage>();
			var server = StartProcessorPipe(received);
			svc.Begin();
			Assert.True(WaitFor(() => svc.ProcessorStatus == ProcessorStatus.Running, 10));

			server.Stop();				// the Processor goes away; a new one opens the pipe again
			server = StartProcessorPipe(received);
			svc.ProcessorStatus = ProcessorStatus.Connecting;	// until the new Processor's Alive arrives
			Assert.True(WaitFor(() => svc.ProcessorStatus == ProcessorStatus.Running, 10));

			svc.Stop();
			Assert.True(received.TryTake(out var quit, TimeSpan.FromSeconds(10)));
			Assert.Equal((int)IpcCmd.All2Pr_Quit, quit.Id);
			Assert.Equal(App.SVC_UID, quit.senderUID);
			server.Stop();
		}

		int Starts() => File.Exists(started) ? File.ReadAllLines(started).Length : 0;

		[Fact]
		public void SilentProcessorIsStartedAgain()
		{
			svc.Begin();
			Assert.True(WaitFor(() => Starts() == 1, 5));		// nothing heard yet: the first tick starts it
			var server = StartProcessorPipe(new BlockingCollection<IpcMessage>());
			Assert.True(WaitFor(() => svc.ProcessorStatus == ProcessorStatus.Running, 5));

			// The Processor stays connected but says nothing more: after 4 silent ticks it counts as closed.
			Assert.True(WaitFor(() => Starts() == 2, 10));
			Assert.Equal("-service", File.ReadAllLines(started)[1]);
			server.Stop();
		}

		[Fact]
		public void ServiceStopsWhenTheProcessorNeverAnswers()
		{
			var sw = Stopwatch.StartNew();
			svc.Begin();
			Assert.True(svc.Stopped.Wait(TimeSpan.FromSeconds(20)));
			Assert.True(sw.Elapsed.TotalSeconds >= 3);	// the 4th closed tick of the 1-second timer
			Assert.StartsWith("-service", File.ReadAllText(started));
		}
	}
}
