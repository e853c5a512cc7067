/*
 * Tests the switch file that ApplicationProperties keeps and the way the switch manager and
 * watcher apply it to log4net loggers and trace switches. CountSwitches reads the file under
 * LomFileLockObject, the lock that TestSupport.EditSwitchFile also takes, so it does not read in
 * the middle of an edit. Tests that edit the shared file keep the old text, write it back in
 * finally and wait for the watcher, so later tests see the App.config setup again. Tests that need
 * other YATS.INI settings run in an AppDomain of their own.
 */
namespace YATS
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Xml;
	using log4net;
	using log4net.Core;
	using log4net.Repository.Hierarchy;
	using Xunit;

	public class SwitchFileTests
	{
		public SwitchFileTests()
		{
			TestSupport.Configure();
		}

		private static int CountSwitches(string name)
		{
			XmlDocument document = new XmlDocument();
			lock (ApplicationProperties.LomFileLockObject)
			{
				document.Load(ApplicationProperties.LomConfigFile);
			}
			int count = 0;
			foreach (XmlNode node in document.SelectNodes("/configuration/system.diagnostics/switches/add"))
			{
				// Names compare without regard to case, because PutModuleToLom treats an
				// upper-case module name as the same module.
				if (String.Equals(node.Attributes["name"].Value, name, StringComparison.OrdinalIgnoreCase))
				{
					count++;
				}
			}
			return count;
		}

		[Fact]
		public void SwitchFileHoldsTheDefaultAndEveryModuleOnce()
		{
			// The shared switch file is expected to be YatsTests.config in the application base,
			// holding one default entry and one entry for this test assembly.
			Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "YatsTests.config"), ApplicationProperties.LomConfigFile);
			Assert.Equal(1, CountSwitches("_DefaultTraceLevel_"));
			Assert.Equal(1, CountSwitches("YatsTraceListener.Tests.dll"));
			string module = "Added" + Guid.NewGuid().ToString("N") + ".dll";
			ApplicationProperties.PutModuleToLom(module);
			// The same name in upper case must not add a second entry.
			ApplicationProperties.PutModuleToLom(module.ToUpper());
			Assert.Equal(1, CountSwitches(module));
		}

		/// <summary>
		/// A switch file with no switches, or one that does not load, is written anew from the
		/// template before the module is added.
		/// </summary>
		[Theory]
		[InlineData("<configuration><system.diagnostics><switches></switches></system.diagnostics></configuration>")]
		[InlineData("not a switch file")]
		public void BrokenSwitchFileIsRewrittenFromTheTemplate(string broken)
		{
			// One case has no add elements and the other is not XML; both must lead to a rewrite
			// from the template.
			string original = TestSupport.EditSwitchFile(delegate { return broken; });
			try
			{
				// The rewrite brings back the _DefaultTraceLevel_ entry, and the module is added
				// after it.
				ApplicationProperties.PutModuleToLom("Rewritten.dll");
				Assert.Equal(1, CountSwitches("_DefaultTraceLevel_"));
				Assert.Equal(1, CountSwitches("Rewritten.dll"));
			}
			finally
			{
				TestSupport.EditSwitchFile(delegate { return original; });
			}
		}

		/// <summary>
		/// A LOMDirectory that does not exist gives a switch file in the "log" folder under the
		/// application base.
		/// </summary>
		[Fact]
		public void MissingLomDirectoryFallsBackToTheLogFolder()
		{
			// The log folder must exist for the fallback to land there. FindSwitchFile deletes the
			// file it finds there, so the shared folder is left without it.
			Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log"));
			Assert.Equal("in the log folder", TestSupport.RunInDomain("[YATS]\nLOMDirectory={folder}/missing/\n", "<configuration />", FindSwitchFile));
		}

		private static void FindSwitchFile()
		{
			ApplicationProperties.CheckLomFile();
			string file = ApplicationProperties.LomConfigFile;
			bool inLogFolder = File.Exists(file) && Path.GetDirectoryName(file) == Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
			if (inLogFolder)
			{
				File.Delete(file);
			}
			AppDomain.CurrentDomain.SetData("result", inLogFolder ? "in the log folder" : file);
		}

		/// <summary>
		/// Close does nothing when Initialize found no switch file, or when Close came before.
		/// </summary>
		[Fact]
		public void WatcherCloseWithoutAWatcherDoesNothing()
		{
			// An empty YATS.INI is expected to leave Initialize without a switch file to watch, so
			// both Close calls must return quietly.
			Assert.Equal("closed", TestSupport.RunInDomain("", "<configuration />", CloseWatcherTwice));
		}

		private static void CloseWatcherTwice()
		{
			YatsTraceSwitchWatcher.Initialize();
			YatsTraceSwitchWatcher.Close();
			YatsTraceSwitchWatcher.Close();
			AppDomain.CurrentDomain.SetData("result", "closed");
		}

		/// <summary>
		/// Counts the updates that the switch manager hands to a registered object that is not a
		/// trace switch.
		/// </summary>
		private class UpdateCounter : IConfigurationUpdate
		{
			public int Updates;

			public void Update()
			{
				Updates++;
			}
		}

		[Fact]
		public void LevelsFollowTheSwitchFile()
		{
			YatsTraceSwitch named = new YatsTraceSwitch("Named.Switch", "");
			YatsTraceSwitch unnamed = new YatsTraceSwitch("Unnamed.Switch", "");
			UpdateCounter counter = new UpdateCounter();
			// The manager updates any registered IConfigurationUpdate, not only trace switches,
			// when the file changes.
			YatsTraceSwitchManager.AddSwitch(counter);
			Hierarchy hierarchy = (Hierarchy)LogManager.GetRepository();
			string original = TestSupport.EditSwitchFile(delegate(string text)
			{
				return text.Replace("</switches>",
					"<add name=\"_DefaultTraceLevel_\" value=\"ERROR\" on=\"true\" />" +
					"<add name=\"Named.Logger\" value=\"INFO\" on=\"true\" />" +
					"<add name=\"Tool.exe\" value=\"ERROR\" on=\"true\" />" +
					"<add name=\"Quiet.Logger\" value=\"DEBUG\" on=\"false\" />" +
					"<add name=\"Odd.Logger\" value=\"LOUD\" on=\"true\" />" +
					"<add name=\"Named.Switch\" value=\"INFO\" on=\"true\" /></switches>");
			});
			try
			{
				// The root takes the level of _DefaultTraceLevel_; once it reads Error, the
				// watcher has applied the edit.
				Assert.True(TestSupport.WaitFor(delegate { return hierarchy.Root.Level == Level.Error; }));
				Assert.Equal(Level.Info, ((Logger)hierarchy.GetLogger("Named.Logger")).Level);
				Assert.Equal(Level.Error, ((Logger)hierarchy.GetLogger("Tool.exe")).Level);
				// The Tool.exe entry also sets the logger named Tool, which is the name without
				// its extension.
				Assert.Equal(Level.Error, ((Logger)hierarchy.GetLogger("Tool")).Level);
				// on=false turns the logger Off whatever its value is.
				Assert.Equal(Level.Off, ((Logger)hierarchy.GetLogger("Quiet.Logger")).Level);
				// The unknown value LOUD gives Debug for the logger and Verbose (4) from
				// GetTraceLevel.
				Assert.Equal(Level.Debug, ((Logger)hierarchy.GetLogger("Odd.Logger")).Level);
				Assert.Equal(TraceLevel.Info, named.Level);
				// A switch without an entry of its own takes the default level, Error.
				Assert.Equal(TraceLevel.Error, unnamed.Level);
				Assert.Equal((int)TraceLevel.Verbose, YatsTraceSwitchManager.GetTraceLevel("Odd.Logger"));
				Assert.True(counter.Updates > 0);
			}
			finally
			{
				// The counter is unregistered first so that restoring the file does not update it.
				YatsTraceSwitchManager.RemoveSwitch(counter);
				TestSupport.EditSwitchFile(delegate { return original; });
				// Waits until the restored file has put the root back at Debug.
				TestSupport.WaitFor(delegate { return hierarchy.Root.Level == Level.Debug; });
			}
		}

		/// <summary>
		/// Sets a trace switch's value as the configuration would.
		/// </summary>
		private class SettableSwitch : YatsTraceSwitch
		{
			public SettableSwitch() : base("Settable.Switch", "")
			{
			}

			public void Set(int value)
			{
				// SwitchSetting is the raw value that configuration sets, and Level is derived
				// from it.
				SwitchSetting = value;
			}
		}

		[Fact]
		public void TraceSwitchValueIsKeptWithinZeroToFour()
		{
			SettableSwitch traceSwitch = new SettableSwitch();
			// 9 is above Verbose (4) and is held at Verbose; -3 is held at Off (0).
			traceSwitch.Set(9);
			Assert.Equal(TraceLevel.Verbose, traceSwitch.Level);
			traceSwitch.Set(-3);
			Assert.Equal(TraceLevel.Off, traceSwitch.Level);
			// Takes the switch out of the manager so that later edits of the switch file no longer
			// update it.
			YatsTraceSwitchManager.RemoveSwitch(traceSwitch);
		}
	}
}
