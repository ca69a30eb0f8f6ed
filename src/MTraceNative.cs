using System;
using System.Runtime.InteropServices;

namespace Welvidor.BelviLix.Trace
{
	/// <summary>
	/// Bit values: a trace's Init flags name the levels it writes.
	/// </summary>
	public enum MTraceLevel
	{
		Error = 1,
		Warning = 2,
		Note = 4
	}

	/// <summary>
	/// The paramId that Configure passes; SetIndent and the Show calls use the same ids.
	/// </summary>
	public enum MTraceConfigure
	{
		Indent = 1,
		ShowLevel = 2,
		ShowThreadID = 3,
		ShowDate = 4,
		ShowTime = 5
	}

	public static partial class MTrace
	{
		[DllImport("MTrace")]
		private static extern unsafe void TraceInit(sbyte* traceid, sbyte* filename, uint flags);

		[DllImport("MTrace")]
		private static extern unsafe void TraceConfigure(sbyte* traceid, uint paramId, UInt64 value);

		[DllImport("MTrace")]
		private static extern unsafe void TraceClose(sbyte* traceid);

		[DllImport("MTrace")]
		private static extern unsafe void TraceWriteS(sbyte* traceid, uint level, sbyte* msg);

		[DllImport("MTrace")]
		private static extern unsafe void DefaultTraceWriteS(uint level, sbyte* msg);
	}

	public partial class MTraceFunc
	{
		[DllImport("MTrace")]
		private static extern unsafe void TraceFuncEnter(sbyte* traceid, sbyte* funcName);

		[DllImport("MTrace")]
		private static extern unsafe void TraceFuncLeave(sbyte* traceid, sbyte* funcName);

		/// <summary>
		/// Writes "Enter funcName" at Note level, then deepens this thread's indent by one.
		/// </summary>
		private void Init()
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
					TraceFuncEnter( xc.MarshalAs( m_traceid ), xc.MarshalAs( m_funcName ) );
				}
			}
		}

		/// <summary>
		/// Takes this thread's indent back by one, then writes "Leave funcName" at Note level.
		/// </summary>
		private void Cleanup()
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
					TraceFuncLeave( xc.MarshalAs( m_traceid ), xc.MarshalAs( m_funcName ) );
				}
			}
		}
	}
}
