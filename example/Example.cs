#:project ../src/Welvidor.BelviLix.Trace.csproj
#:property PublishAot=false
// Writes a short trace to the file named by the first argument, then one line to standard error.
using System.Reflection;
using Welvidor.BelviLix.Trace;

MTrace.Init("example", args[0], (uint)(MTraceLevel.Error | MTraceLevel.Warning | MTraceLevel.Note));
MTrace.SetIndent("example", 2);
MTrace.ShowLevel("example", 1);
MTrace.WriteLine("example", "Started");
MTrace.WriteLine("example", MTrace.Warning, "{0} items skipped", 3);
MTrace.WriteLine("example", MTrace.Error, "Disk full");
Worker.Run();
MTrace.Close("example");
MTrace.WriteLine("Done");

static class Worker
{
	public static void Run()
	{
		using (new MTraceFunc("example", MethodBase.GetCurrentMethod()))
		{
			using (new MTraceFunc("example", "Inner"))
			{
				MTrace.WriteLine("example", "Working");
			}
		}
	}
}
