/*
 * Exposes static tracing calls that turn .NET strings into ANSI C strings and pass them to
 * TraceConfigure, TraceInit, TraceClose, TraceWriteS and DefaultTraceWriteS. Each call opens a
 * MarshalContext that owns the unmanaged copies and frees them when its using block ends, so the
 * pointers are valid only during that one call. The shorter WriteLine overloads default the level
 * to Note and forward to the fuller ones. MTraceFunc takes either a given function name or one
 * built from a MethodBase as "Type.Method", and caches built names per thread.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;

namespace Welvidor.BelviLix.Trace
{
	/// <summary>
	/// Records every HGlobal buffer it hands out so that a single Dispose releases all of them,
	/// however many strings one call needed.
	/// </summary>
	internal sealed class MarshalContext : IDisposable
	{
		private readonly List<IntPtr> m_buffers = new List<IntPtr>();

		public unsafe sbyte* MarshalAs(string value)
		{
			// The string is copied into a new null-terminated ANSI buffer. A null string gives
			// IntPtr.Zero, which is still recorded and then passed to FreeHGlobal, which accepts
			// zero.
			IntPtr buffer = Marshal.StringToHGlobalAnsi(value);
			m_buffers.Add(buffer);
			return (sbyte*)buffer;
		}

		public void Dispose()
		{
			foreach (IntPtr buffer in m_buffers)
				Marshal.FreeHGlobal(buffer);
			// Clearing the list means a second Dispose frees nothing rather than freeing the same
			// buffers twice.
			m_buffers.Clear();
		}
	}

	public static partial class MTrace
	{
		/// <summary>
		/// paramId is passed through as given. The named setters below do the same thing with a
		/// fixed MTraceConfigure value cast to uint.
		/// </summary>
		public static void Configure(string traceid, uint paramId, UInt64 value)
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{

					TraceConfigure(xc.MarshalAs( traceid ), paramId, value);
				}
			}
		}
		public static void SetIndent(string traceid, UInt64 value)
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
					TraceConfigure(xc.MarshalAs( traceid ), (uint)MTraceConfigure.Indent, value);
				}
			}
		}
		public static void ShowLevel(string traceid, UInt64 value)
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
					TraceConfigure(xc.MarshalAs( traceid ), (uint)MTraceConfigure.ShowLevel, value);
				}
			}
		}
		public static void ShowThreadID(string traceid, UInt64 value)
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
				
					TraceConfigure(xc.MarshalAs( traceid ), (uint)MTraceConfigure.ShowThreadID, value);
				}
			}
		}
		public static void ShowDate(string traceid, UInt64 value)
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
					TraceConfigure(xc.MarshalAs( traceid ), (uint)MTraceConfigure.ShowDate, value);
				}
			}
		}
		public static void ShowTime(string traceid, UInt64 value)
		{
			unsafe
			{
				using (MarshalContext xc = new MarshalContext())
				{
					TraceConfigure(xc.MarshalAs( traceid ), (uint)MTraceConfigure.ShowTime, value);
				}
			}
		}
		public static void Init(string traceid, string filename, uint flags)
		{
			unsafe
			{
				// Both strings must be non-null, otherwise nothing is sent. Both buffers come from
				// one context, so each stays alive until TraceInit returns.
				if (traceid != null && filename != null)
				{
					using (MarshalContext xc = new MarshalContext())
					{
						TraceInit(xc.MarshalAs( traceid ), xc.MarshalAs( filename ), flags);
					}
				}
			}
		}

		public static void Close(string traceid)
		{
			unsafe
			{
				if (traceid != null)
				{
					using (MarshalContext xc = new MarshalContext())
					{
					
						TraceClose( xc.MarshalAs( traceid ) );
					}
				}
			}
		}

		public static void WriteLine(string traceid, MTraceLevel level, string format, params object[] args)
		{
			unsafe
			{
				if (traceid != null && format != null)
				{
					using (MarshalContext xc = new MarshalContext())
					{
						// Arguments are evaluated left to right, so traceid is already marshalled
						// when string.Format runs. If the format throws, the using block still
						// frees that buffer.
						TraceWriteS( xc.MarshalAs( traceid ), (UInt32) level, xc.MarshalAs( string.Format(format, args) ) );
					}
				}
			}

		}

		public static void WriteLine(string traceid, MTraceLevel level, string msg)
		{
			unsafe
			{
				if (traceid != null && msg != null)
				{
					using (MarshalContext xc = new MarshalContext())
					{
						TraceWriteS( xc.MarshalAs( traceid ), (UInt32) level, xc.MarshalAs( msg ) );
					}
				}
			}
		}

		/// <summary>
		/// Uses Note as the level, so WriteLine("id", "x {0}", 1) sends "x 1" at Note.
		/// </summary>
		public static void WriteLine(string traceid, string format, params object[] args)
		{
			WriteLine(traceid, Note, format, args);
		}

		public static void WriteLine(string traceid, string msg)
		{
			WriteLine(traceid, Note, msg);
		}

		/// <summary>
		/// With no trace id the text goes to DefaultTraceWriteS, and only format is checked for
		/// null.
		/// </summary>
		public static void WriteLine(MTraceLevel level, string format, params object[] args)
		{
			unsafe
			{
				if (format != null)
				{
					using (MarshalContext xc = new MarshalContext())
					{
						DefaultTraceWriteS( (UInt32)level, xc.MarshalAs( string.Format(format, args) ) );
					}
				}
			}
		}

		public static void WriteLine(MTraceLevel level, string msg)
		{
			unsafe
			{
				if (msg != null)
				{
					using (MarshalContext xc = new MarshalContext())
					{
						DefaultTraceWriteS( (UInt32)level, xc.MarshalAs( msg ) );
					}
				}
			}
		}

		public static void WriteLine(string format, params object[] args)
		{
			WriteLine(Note, format, args);
		}

		public static void WriteLine(string msg)
		{
			WriteLine(Note, msg);
		}
		/// <summary>
		/// Static readonly aliases, so callers can write MTrace.Error or MTrace.showDate instead of
		/// the enum names.
		/// </summary>
		public static readonly MTraceLevel Error = MTraceLevel.Error;
		public static readonly MTraceLevel Warning = MTraceLevel.Warning;
		public static readonly MTraceLevel Note = MTraceLevel.Note;
		public static readonly MTraceConfigure indent = MTraceConfigure.Indent;
		public static readonly MTraceConfigure showLevel = MTraceConfigure.ShowLevel;
		public static readonly MTraceConfigure showThreadID = MTraceConfigure.ShowThreadID;
		public static readonly MTraceConfigure showDate = MTraceConfigure.ShowDate;
		public static readonly MTraceConfigure showTime = MTraceConfigure.ShowTime;
	}

	public partial class MTraceFunc : IDisposable
	{
		public MTraceFunc(string traceid, MethodBase method)
		{
			m_funcName = GetMethodName(method);
			m_traceid = traceid;
			Init();
		}

		public MTraceFunc(string traceid, string funcName)
		{
			m_funcName = funcName;
			m_traceid = traceid;
			Init();
		}

		/// <summary>
		/// The constructors without a trace id leave m_traceid null.
		/// </summary>
		public MTraceFunc(MethodBase method)
		{
			m_funcName = GetMethodName(method);
			Init();
		}

		public MTraceFunc(string funcName)
		{
			m_funcName = funcName;
			Init();
		}

		private string m_funcName;
		private string m_traceid;

		private string GetMethodName(MethodBase method)
		{
			string funcName = null;
			// A null method gives an empty name, which is never cached.
			if (method == null)
			{
				return String.Empty;
			}

			// A ThreadStatic field initializer would run on only one thread, so each thread
			// creates its own dictionary on first use.
			if( sm_funcNames == null )
				sm_funcNames = new Dictionary<MethodBase, string>();

			// Cached empty strings are ignored and rebuilt; in practice a built name is never
			// empty, since it contains at least ".".
			if( sm_funcNames.TryGetValue( method, out funcName ) && !String.IsNullOrEmpty(funcName) )
			{
				return funcName;
			}

			StringBuilder methodNameBuilder;
			string typeName = null;
			string methodName;
			// ReflectedType can be null, and then "Unknown" stands in, giving for example
			// "Unknown.Bar" instead of "Foo.Bar".
			Type reflectedType = method.ReflectedType;
			if (reflectedType != null)
				typeName = reflectedType.Name;

			methodName = method.Name;

			methodNameBuilder = new StringBuilder();
			methodNameBuilder.Append( String.IsNullOrEmpty(typeName) ? "Unknown" : typeName );
			methodNameBuilder.Append( "." );
			methodNameBuilder.Append( String.IsNullOrEmpty(methodName) ? "Unknown" : methodName );

			funcName = methodNameBuilder.ToString();

			if( !String.IsNullOrEmpty(funcName) )
				sm_funcNames[method] = funcName;

			return funcName;
		}

		/// <summary>
		/// Cleanup runs only on explicit disposal, not when disposing is false.
		/// </summary>
		protected virtual void Dispose( bool disposing )
		{
			if (disposing)
			{
				Cleanup();
			}
		}

		public void Dispose()
		{
			Dispose( true );
			GC.SuppressFinalize( this );
		}

		/// <summary>
		/// Each thread gets its own cache, so reads and writes need no lock.
		/// </summary>
		[ThreadStatic]
		private static Dictionary<MethodBase, string> sm_funcNames;
	}
}
