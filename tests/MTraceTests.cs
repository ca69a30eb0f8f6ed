/*
 * Tests drive the native trace library through MTrace and MTraceFunc and compare the exact text
 * each trace leaves behind. Named traces write to a fresh temp path from Temp, and each test uses
 * its own trace id. Default-trace output goes to standard error, which StandardError captures by
 * pointing fd 2 at a file and restoring it afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Welvidor.BelviLix.Trace;
using Xunit;

namespace Welvidor.BelviLix.Trace.Tests
{
	// The native state is shared, so every test stands in this one class, which xunit runs serially.
	public class MTraceTests
	{
		[DllImport("libc")] private static extern int dup(int fd);
		[DllImport("libc")] private static extern int dup2(int fd, int fd2);
		[DllImport("libc")] private static extern int close(int fd);
		[DllImport("libc")] private static extern int gettid();

		private static string Temp() => Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".trace");

		// Runs action with fd 2 sent to a file, and returns what it wrote there.
		private static string StandardError(Action action)
		{
			string path = Temp();
			// Keeps a duplicate of the real fd 2 so the finally block can put it back; closing the
			// duplicate afterwards releases it.
			int saved = dup(2);
			using (FileStream file = File.Create(path))
			{
				// After this, anything the native code writes to standard error lands in the temp
				// file.
				dup2((int)file.SafeFileHandle.DangerousGetHandle(), 2);
				try
				{
					action();
				}
				finally
				{
					dup2(saved, 2);
					close(saved);
				}
			}
			// Read only after the using block has closed the FileStream.
			return File.ReadAllText(path);
		}

		[Fact]
		public void NamedTraceWritesEachOverload()
		{
			string file = Temp();
			// 7 is Error | Warning | Note (1 + 2 + 4), so every level is written.
			MTrace.Init("named", file, 7);
			MTrace.WriteLine("named", MTrace.Error, "{0} of {1}", 1, 2);
			MTrace.WriteLine("named", MTrace.Warning, "warned");
			MTrace.WriteLine("named", "{0}", "formatted");
			MTrace.WriteLine("named", "plain");
			MTrace.ShowLevel("named", 1);
			MTrace.WriteLine("named", "noted");
			MTrace.Close("named");
			// Lines carry no level prefix until ShowLevel is on, and overloads without a level
			// write at Note.
			Assert.Equal(new[] { "1 of 2", "warned", "formatted", "plain", "Note noted" }, File.ReadAllLines(file));
		}

		[Fact]
		public void DefaultTraceWritesToStandardError()
		{
			string written = StandardError(() =>
			{
				// A null trace id configures the default trace.
				MTrace.ShowLevel(null, 1);
				MTrace.WriteLine(MTrace.Error, "{0}!", "error");
				MTrace.WriteLine(MTrace.Warning, "warning");
				MTrace.WriteLine("note {0}", 3);
				// Null messages, with or without format arguments, produce no line at all.
				MTrace.WriteLine((string)null);
				MTrace.WriteLine(MTrace.Error, null, 1);
				// Level display is off again, so the Enter and Leave lines carry no prefix.
				MTrace.ShowLevel(null, 0);
				using (new MTraceFunc("Scope"))
					MTrace.WriteLine("inside");
			});
			Assert.Equal("Error error!\nWarning warning\nNote note 3\nEnter Scope\ninside\nLeave Scope\n", written);
		}

		[Fact]
		public void SettingsShapeTheLine()
		{
			string file = Temp();
			// Settings made before Init still hold once the trace opens, as the first expected
			// line shows.
			MTrace.ShowLevel("settings", 1);
			MTrace.Init("settings", file, 7);
			MTrace.WriteLine("settings", MTrace.Warning, "kept from before Init");
			MTrace.ShowThreadID("settings", 1);
			MTrace.ShowDate("settings", 1);
			MTrace.ShowTime("settings", 1);
			// Ids 0 and 6 are outside MTraceConfigure; the regex below shows the line format is
			// unchanged by them.
			MTrace.Configure("settings", 0, 1);
			MTrace.Configure("settings", 6, 1);
			MTrace.WriteLine("settings", MTrace.Error, "all");
			MTrace.Configure("settings", (uint)MTrace.showDate, 0);
			MTrace.Configure("settings", (uint)MTrace.showTime, 0);
			MTrace.Configure("settings", (uint)MTrace.showThreadID, 0);
			MTrace.SetIndent("settings", 3);
			using (new MTraceFunc("settings", "F"))
				MTrace.WriteLine("settings", "indented");
			MTrace.Close("settings");
			string[] lines = File.ReadAllLines(file);
			Assert.Equal("Warning kept from before Init", lines[0]);
			// The thread id printed matches the id libc's gettid returns for the calling thread.
			Assert.Matches("^\\d{4}-\\d\\d-\\d\\d \\d\\d:\\d\\d:\\d\\d " + gettid() + " Error all$", lines[1]);
			// Inside one scope, indent 3 adds three spaces after "Note ", while Enter and Leave
			// stay at the outer depth.
			Assert.Equal(new[] { "Note Enter F", "Note    indented", "Note Leave F" }, lines[2..]);
		}

		[Fact]
		public void CloseStopsTheTrace()
		{
			string file = Temp();
			MTrace.Init("close", file, 7);
			MTrace.WriteLine("close", "before");
			MTrace.Close("close");
			MTrace.WriteLine("close", "after");
			// Closing an id that was never opened throws nothing.
			MTrace.Close("never opened");
			Assert.Equal(new[] { "before" }, File.ReadAllLines(file));
		}

		[Fact]
		public void FuncScopesNestAndNameTheMethod()
		{
			string file = Temp();
			MTrace.Init("func", file, 7);
			MTrace.SetIndent("func", 2);
			using (new MTraceFunc("func", MethodBase.GetCurrentMethod()))
			using (new MTraceFunc("func", "Inner"))
				MTrace.WriteLine("func", "body");
			MTrace.Close("func");
			string name = "MTraceTests.FuncScopesNestAndNameTheMethod";
			// Each nesting level adds 2 spaces, and a MethodBase is named as Class.Method without
			// its namespace.
			Assert.Equal(new[] { "Enter " + name, "  Enter Inner", "    body", "  Leave Inner", "Leave " + name }, File.ReadAllLines(file));
		}

		[Fact]
		public void FlagsAndBadInputWriteNothing()
		{
			string file = Temp();
			// Flags 5 leave out Warning, so the Warning line below is dropped.
			MTrace.Init("rules", file, (uint)(MTraceLevel.Error | MTraceLevel.Note));
			MTrace.WriteLine("rules", MTrace.Warning, "dropped");
			MTrace.WriteLine("rules", MTrace.Error, "kept");
			MTrace.WriteLine(null, MTrace.Error, "no trace");
			MTrace.WriteLine("rules", (string)null);
			MTrace.WriteLine("rules", MTrace.Error, null, 1);
			// A placeholder with no matching argument throws instead of writing.
			Assert.Throws<FormatException>(() => MTrace.WriteLine("rules", "{1}", "one"));
			// This path lies under a file and can't be created; writes to that trace are lost
			// without an exception.
			MTrace.Init("unopenable", Path.Combine(file, "no", "such.trace"), 7);
			MTrace.WriteLine("unopenable", "lost");
			MTrace.Close("unopenable");
			MTrace.Close("rules");
			Assert.Equal(new[] { "kept" }, File.ReadAllLines(file));
		}
	}
}
