/*
 * Tests the log4net appender from a logging call to the line that the client object prints on
 * standard output for each call it receives. The shared tests configure the library once through
 * TestSupport, capture standard output around the logging calls and match the printed packets. The
 * settings test runs in an AppDomain of its own, with its own YATS.INI and App.config, so that
 * XmlConfigurator there sees only the given appender. The result comes back as the string stored
 * under "result".
 */
namespace YATS
{
	using System;
	using log4net;
	using log4net.Config;
	using log4net.Core;
	using Xunit;

	public class AppenderTests
	{
		private static readonly ILog m_Log = LogManager.GetLogger(typeof(AppenderTests));

		public AppenderTests()
		{
			// Configure acts only on its first call in the process, so every test class can call
			// it from its constructor.
			TestSupport.Configure();
		}

		[Fact]
		public void EventReachesTheClientAsOnePacket()
		{
			string output;
			using (ConsoleCapture capture = new ConsoleCapture())
			{
				m_Log.Warn("packet");
				// ILog has no Notice method, so the event goes through the underlying ILogger;
				// typeof(LogImpl) is the stack boundary, so the location is still this test
				// method.
				m_Log.Logger.Log(typeof(LogImpl), Level.Notice, "notice", null);
				output = capture.ToString();
			}
			// Outside any RuntimeContextScope nothing follows the text, so the line ends right
			// after it. Warn is tagged WRN, while Notice keeps its full name NOTICE.
			Assert.Matches(@"assembly=YatsTraceListener\.Tests\.dll file=\S+ method=AppenderTests\.EventReachesTheClientAsOnePacket message=WRN: packet\r?\n", output);
			Assert.Contains("message=NOTICE: notice", output);
		}

		[Fact]
		public void ContextValuesFollowTheMessageInsideTheScope()
		{
			RuntimeContext context = new RuntimeContext();
			context.Elements.Add("user", "alice");
			context.Elements.Add("order", 42);
			RuntimeContext inner = new RuntimeContext();
			inner.Elements.Add("user", "bob");
			string output;
			using (ConsoleCapture capture = new ConsoleCapture())
			{
				// The inner scope replaces the outer context and does not merge with it, so
				// "nested" carries only bob; disposing the inner scope brings alice and 42 back
				// for "inside".
				using (new RuntimeContextScope<RuntimeContext>(context))
				{
					using (new RuntimeContextScope<RuntimeContext>(inner))
					{
						m_Log.Info("nested");
					}
					m_Log.Info("inside");
				}
				m_Log.Info("outside");
				output = capture.ToString();
			}
			// Context values follow the message in parentheses, separated by commas, in the order
			// they were added, with a space after the closing parenthesis.
			Assert.Contains("message=INF: nested (bob) ", output);
			Assert.Contains("message=INF: inside (alice, 42) ", output);
			// Once both scopes are disposed, Current is null again and nothing follows the text.
			Assert.Matches(@"message=INF: outside\r?\n", output);
		}

		/// <summary>
		/// The appender's attributes settle what ProcessStarted receives; a buffer size without a
		/// unit is bytes, and the application name loses \ / : * ? " &lt; &gt; | and is cut to 50.
		/// </summary>
		[Theory]
		[InlineData("3MB", "Appender", "application=Appender ", 3145728)]
		[InlineData("2048KB", "Prefix0123a\\b/c:d*e?f&quot;g&lt;h&gt;i|jSuffixSuffixSuffixSuffixSuffix", "application=_a-b-c-d-e-f-g-h-i-jSuffixSuffixSuffixSuffixSuffix ", 2097152)]
		[InlineData("1048576", "Appender", "application=Appender ", 1048576)]
		public void AppenderAttributesSettleTheClientSettings(string bufferSize, string applicationName, string expectedName, int expectedBytes)
		{
			// The application name is spliced into an XML attribute, so &quot; &lt; &gt; in the
			// test data arrive as " < >. The YATS.INI only points the switch file at the temporary
			// folder.
			string result = TestSupport.RunInDomain("[YATS]\nLOMDirectory={folder}/\n",
				"<configuration><configSections><section name=\"log4net\" type=\"log4net.Config.Log4NetConfigurationSectionHandler, log4net\" /></configSections>" +
				"<log4net><appender name=\"Yats\" type=\"YATS.YatsLog4NetAppender, YatsTraceListener, SupportLegacyComponents=true\" applicationName=\"" + applicationName +
				"\" buffersize=\"" + bufferSize + "\" unicodeBuffer=\"0\" maxNumberOfInstances=\"3\"><layout type=\"log4net.Layout.PatternLayout\"><conversionPattern value=\"%message\" /></layout></appender>" +
				"<root><level value=\"DEBUG\" /><appender-ref ref=\"Yats\" /></root></log4net></configuration>",
				ConfigureAppender);
			// In the second case the nine special characters each become '-', which gives 59
			// characters; the expected name is '_' followed by the last 49 of them, 50 characters
			// in all.
			Assert.Contains(expectedName, result);
			// 3MB is 3×1048576 = 3145728 and 2048KB is 2048×1024 = 2097152; the unitless 1048576
			// stays bytes here, while YATS.INI reads a unitless value as megabytes.
			Assert.Contains(" bufferSize=" + expectedBytes + " unicodeBuffer=0 maxNumberOfInstances=3 ", result);
			Assert.EndsWith("legacy=True", result);
		}

		private static void ConfigureAppender()
		{
			// ProcessStarted prints while XmlConfigurator.Configure creates the appender, so the
			// capture has to be open before that call.
			using (ConsoleCapture capture = new ConsoleCapture())
			{
				XmlConfigurator.Configure();
				AppDomain.CurrentDomain.SetData("result", capture + " legacy=" + YatsNETClientComSupport.SupportsCOM);
			}
		}
	}
}
