/*
 * Tests the trace listener from Trace calls to the packets that the client object prints. Packets
 * must be located at the calling test method, and an assembly switched off in the switch file must
 * print nothing. The settings and disposal tests run in an AppDomain of its own through
 * TestSupport.RunInDomain. The switch-off test edits the shared switch file and waits for the
 * watcher to apply the edit, both before writing and after restoring.
 */
namespace YATS
{
	using System;
	using System.Diagnostics;
	using Xunit;

	public class ListenerTests
	{
		public ListenerTests()
		{
			TestSupport.Configure();
		}

		[Fact]
		public void TraceCallsReachTheClientWithTheCallersLocation()
		{
			string output;
			using (ConsoleCapture capture = new ConsoleCapture())
			{
				Trace.WriteLine("plain line");
				// With a category, the message becomes "Category: text".
				Trace.WriteLine("categorised line", "Category");
				Trace.WriteLine(new Version(1, 2));
				// Fail sends the message and the detail in one packet, each followed by CRLF.
				Trace.Fail("failure", "the detail");
				output = capture.ToString();
			}
			// Each call is located at this test method, not at a frame inside System.Diagnostics.
			string caller = @"assembly=YatsTraceListener\.Tests\.dll file=\S+ method=ListenerTests\.TraceCallsReachTheClientWithTheCallersLocation message=";
			Assert.Matches(caller + "plain line", output);
			Assert.Matches(caller + "Category: categorised line", output);
			Assert.Matches(caller + "System.Version", output);
			Assert.Matches(caller + "failure\r\nthe detail\r\n", output);
		}

		[Fact]
		public void AssemblyWhoseSwitchIsOffIsSilent()
		{
			// The edit adds an entry for this test assembly with on=false; the watcher applies it,
			// and GetTraceLevel then returns Off.
			string original = TestSupport.EditSwitchFile(delegate(string text)
			{
				return text.Replace("</switches>", "<add name=\"YatsTraceListener.Tests.dll\" value=\"DEBUG\" on=\"false\" /></switches>");
			});
			try
			{
				// The watcher applies the change on its own schedule, so the test polls for up to
				// ten seconds before writing.
				Assert.True(TestSupport.WaitFor(delegate { return YatsTraceSwitchManager.GetTraceLevel("YatsTraceListener.Tests.dll") == (int)TraceLevel.Off; }));
				using (ConsoleCapture capture = new ConsoleCapture())
				{
					Trace.WriteLine("silenced");
					Assert.Equal("", capture.ToString());
				}
			}
			finally
			{
				// Restores the old text and waits until the assembly is back at Verbose, so later
				// tests that share the switch file get output again.
				TestSupport.EditSwitchFile(delegate { return original; });
				TestSupport.WaitFor(delegate { return YatsTraceSwitchManager.GetTraceLevel("YatsTraceListener.Tests.dll") == (int)TraceLevel.Verbose; });
			}
		}

		/// <summary>
		/// The listener's type string settles what ProcessStarted receives; a buffer size without
		/// a unit is bytes.
		/// </summary>
		[Theory]
		[InlineData("3MB", 3145728)]
		[InlineData("2048KB", 2097152)]
		[InlineData("3145728", 3145728)]
		public void TypeStringSettlesTheClientSettings(string bufferSize, int expectedBytes)
		{
			// The INI asks for UnicodeBuffer=0, but ProcessStarted is expected to receive 1, so
			// the type string takes precedence over YATS.INI. Removing Default leaves Yats as the
			// only listener.
			string result = TestSupport.RunInDomain("[YATS]\nUnicodeBuffer=0\nLOMDirectory={folder}/\n",
				"<configuration><system.diagnostics><trace><listeners><remove name=\"Default\" /><add name=\"Yats\" type=\"YATS.YatsTraceListener, YatsTraceListener, ApplicationName=Listener, BufferSize=" + bufferSize +
				", UnicodeBuffer=1, MaxNumberOfInstances=4, DefaultTraceLevel=ERROR, SupportLegacyComponents=true\" /></listeners></trace></system.diagnostics></configuration>",
				CreateListener);
			Assert.Contains("application=Listener lom=", result);
			// 3MB is 3145728 bytes and 2048KB is 2097152; a unitless value is bytes, as it is for
			// the appender.
			Assert.Contains(" bufferSize=" + expectedBytes + " unicodeBuffer=1 maxNumberOfInstances=4 ", result);
			// DefaultTraceLevel=ERROR in the type string is expected to reach
			// ApplicationProperties.DefaultTraceLevel.
			Assert.EndsWith("level=ERROR legacy=True", result);
		}

		private static void CreateListener()
		{
			using (ConsoleCapture capture = new ConsoleCapture())
			{
				// Reading Trace.Listeners makes System.Diagnostics build the configured listeners,
				// so the YATS listener is created and ProcessStarted prints inside the capture.
				TraceListenerCollection listeners = Trace.Listeners;
				AppDomain.CurrentDomain.SetData("result", capture + " level=" + ApplicationProperties.DefaultTraceLevel + " legacy=" + YatsNETClientComSupport.SupportsCOM);
			}
		}

		[Fact]
		public void DisposalReleasesTheClient()
		{
			// The configuration is empty, so the only listener is the one that DisposeClient
			// creates.
			string result = TestSupport.RunInDomain("[YATS]\nLOMDirectory={folder}/\n", "<configuration />", DisposeClient);
			Assert.Equal("created=True released=True output=", result);
		}

		private static void DisposeClient()
		{
			YatsTraceListener listener = new YatsTraceListener("Disposal");
			// Constructing the listener is expected to create the shared YatsNETClientObj.
			bool created = YatsNETClient.YatsNETClientObj != null;
			YatsNETClient.DisposeYatsNETClient();
			using (ConsoleCapture capture = new ConsoleCapture())
			{
				// After DisposeYatsNETClient the client is null, and this WriteLine is expected to
				// print nothing.
				listener.WriteLine("after disposal");
				AppDomain.CurrentDomain.SetData("result", "created=" + created + " released=" + (YatsNETClient.YatsNETClientObj == null) + " output=" + capture);
			}
		}
	}
}
