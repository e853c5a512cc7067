/*
 * Tests the text and XML layouts by rendering one warning through each and taking the written text
 * apart. Render logs through a logger of its own whose only appender writes to a StringWriter,
 * then closes the appender and returns the text. The fields are compared with
 * ApplicationProperties, the current thread and today's date.
 */
namespace YATS
{
	using System;
	using System.IO;
	using System.Text.RegularExpressions;
	using System.Threading;
	using log4net;
	using log4net.Appender;
	using log4net.Layout;
	using log4net.Repository.Hierarchy;
	using Xunit;

	public class LayoutTests
	{
		public LayoutTests()
		{
			TestSupport.Configure();
		}

		/// <summary>
		/// Logs one warning through a logger of its own whose only appender writes with the layout.
		/// </summary>
		private static string Render(ILayout layout, string message)
		{
			StringWriter writer = new StringWriter();
			TextWriterAppender appender = new TextWriterAppender();
			appender.Layout = layout;
			appender.Writer = writer;
			appender.ActivateOptions();
			// A fresh GUID in the name gives a logger that no other test has touched, so it has no
			// appenders of its own yet. With additivity off, the event does not also reach the
			// root's configured appenders.
			string name = "LayoutTests" + Guid.NewGuid().ToString("N");
			Logger logger = (Logger)LogManager.GetLogger(name).Logger;
			logger.Additivity = false;
			logger.AddAppender(appender);
			LogManager.GetLogger(name).Warn(message);
			// Closing the appender writes the layout's footer, so the writer is read only after
			// this call.
			appender.Close();
			return writer.ToString();
		}

		[Fact]
		public void TextLayoutWritesOneTabSeparatedLine()
		{
			YatsTextLayout layout = new YatsTextLayout();
			layout.ConversionPattern = "%message";
			layout.ActivateOptions();
			// Exactly eleven tab-separated fields are expected, so the message itself must contain
			// no tab.
			string[] fields = Render(layout, "text line").Split('\t');
			Assert.Equal(11, fields.Length);
			// Field 0 is the counter and field 9 the seconds value, both digits only. Field 5, the
			// source file, is not checked.
			Assert.Matches(@"^\d+$", fields[0]);
			Assert.Equal(ApplicationProperties.ProcessId.ToString(), fields[1]);
			Assert.Equal(Thread.CurrentThread.ManagedThreadId.ToString(), fields[2]);
			Assert.Equal(ApplicationProperties.ApplicationName, fields[3]);
			Assert.Equal("YatsTraceListener.Tests.dll", fields[4]);
			// The location is the Warn call inside Render, so the class and method are
			// LayoutTests.Render rather than the test method.
			Assert.Equal("LayoutTests.Render", fields[6]);
			Assert.Equal(DateTime.Now.ToString("yyyy.MM.dd"), fields[7]);
			// The time has seven fractional digits, one for each 100-nanosecond tick.
			Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{7}$", fields[8]);
			Assert.Matches(@"^\d+$", fields[9]);
			// The message comes last, tagged WRN for Warn, and keeps the line ending.
			Assert.Equal("WRN: text line" + Environment.NewLine, fields[10]);
		}

		/// <summary>
		/// Both constructors give the rowset header and footer around one row, whose message has
		/// its special and non-printable characters replaced.
		/// </summary>
		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void XmlLayoutWritesOneRowInsideTheRowset(bool withLocationInfo)
		{
			// Both constructors are expected to produce the same row, including the File, Module
			// and Class location attributes.
			YatsXmlLayout layout = withLocationInfo ? new YatsXmlLayout(true) : new YatsXmlLayout();
			layout.ActivateOptions();
			// The message holds the five XML special characters, non-ASCII letters and symbols,
			// and the control character U+0001.
			string output = Render(layout, "& < > ' \" \u00e4 \u00fc \u00df \u20ac \u00b0 \u0001 end");
			Assert.StartsWith("<xml xmlns:s='uuid:BDC6E3F0-6DA3-11d1-A2A3-00AA00C14882'", output);
			Assert.EndsWith("</rs:data></xml>", output);
			// Exactly one row lies between the rowset header and the footer.
			Assert.Single(Regex.Matches(output, "<z:row "));
			// Specials become named entities, and each non-ASCII character becomes a hexadecimal
			// reference, ä as &#xe4; and € as &#x20ac;. The control character U+0001 becomes '?'.
			Assert.Matches("<z:row PID=\"" + ApplicationProperties.ProcessId + "\" TID=\"" + Thread.CurrentThread.ManagedThreadId +
				"\" Counter=\"\\d+\" File=\"[^\"]+\" Module=\"YatsTraceListener.Tests.dll\" Process=\"" + ApplicationProperties.ApplicationName +
				"\" Class=\"LayoutTests.Render\" Date=\"" + DateTime.Now.ToString("yyyy.MM.dd") + "\" Time=\"\\d\\d:\\d\\d:\\d\\d\\.\\d{7}\" Time_in_sec=\"\\d+\" " +
				Regex.Escape("Message=\"WRN: &amp; &lt; &gt; &apos; &quot; &#xe4; &#xfc; &#xdf; &#x20ac; &#xb0; ? end\" />"), output);
		}
	}
}
