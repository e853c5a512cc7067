/*
 * Tests ApplicationProperties against a YATS.INI read in an AppDomain of its own, and
 * YatsFileTimer against the system clock.
 */
namespace YATS
{
	using System;
	using System.IO;
	using System.Threading;
	using Xunit;

	public class SettingsTests
	{
		/// <summary>
		/// YATS.INI in the current directory settles the settings; a buffer size without a unit is
		/// megabytes here.
		/// </summary>
		[Theory]
		[InlineData("16MB", 0, "16777216 0 ERROR")]
		[InlineData("2048KB", 1, "2097152 0 INFO")]
		[InlineData("5", 2, "5242880 0 DEBUG")]
		public void IniSettingsAreTaken(string bufferSize, int defaultTraceLevel, string expected)
		{
			// The lower-case section name and the spaces around " UnicodeBuffer = 0 " must still
			// be read. DefaultTraceLevel 0, 1 and 2 give ERROR, INFO and DEBUG, and the unitless 5
			// becomes 5×1048576 = 5242880.
			string result = TestSupport.RunInDomain("[yats]\n UnicodeBuffer = 0 \nDefaultTraceLevel=" + defaultTraceLevel +
				"\nBufferSize=" + bufferSize + "\nLOMDirectory={folder}/\n", "<configuration />", ReadSettings);
			Assert.Equal(expected + " switch file in LOMDirectory", result);
		}

		private static void ReadSettings()
		{
			// CheckLomFile is expected to find or create the switch file inside LOMDirectory.
			ApplicationProperties.CheckLomFile();
			string folder = (string)AppDomain.CurrentDomain.GetData("folder");
			bool inFolder = File.Exists(ApplicationProperties.LomConfigFile) && Path.GetDirectoryName(ApplicationProperties.LomConfigFile) == folder;
			AppDomain.CurrentDomain.SetData("result", ApplicationProperties.BufferSize + " " + ApplicationProperties.UnicodeBuffer + " " +
				ApplicationProperties.DefaultTraceLevel + (inFolder ? " switch file in LOMDirectory" : " switch file elsewhere"));
		}

		[Fact]
		public void GetTimeIsTheCurrentFileTime()
		{
			long counter;
			long first = YatsFileTimer.GetTime(out counter);
			// File times count 100-nanosecond units, so 10000000 is one second. The 200 ms sleep
			// adds about 2000000, and anything from 1900000 to 4000000 is accepted.
			Assert.InRange(first - DateTime.Now.ToFileTime(), -10000000L, 10000000L);
			Thread.Sleep(200);
			long second = YatsFileTimer.GetTime(out counter);
			Assert.InRange(second - first, 1900000L, 4000000L);
		}
	}
}
