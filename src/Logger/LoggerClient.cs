using System;
using System.Diagnostics;

namespace Logger
{
	/// <summary>
	/// The logging client. All status reporting is via the trace file:
	/// messages go through System.Diagnostics.Trace to the client's trace listeners.
	/// </summary>
	public class LoggerClient
	{
		/// <summary>
		/// Shared instance; its output reaches only what Trace's listeners write, such as the
		/// console listener Program.Main adds.
		/// </summary>
		public static readonly LoggerClient Log = new LoggerClient();

		public void LogError(String category, String message)
		{
			Trace.TraceError(category + ": " + message);
		}

		public void LogWarning(String category, String message)
		{
			Trace.TraceWarning(category + ": " + message);
		}

		public void LogInformation(String category, String message)
		{
			Trace.TraceInformation(category + ": " + message);
		}
	}
}
