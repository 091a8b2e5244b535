// Stand-in for the maker's CmnGeneral library (general helpers), written from this project's calls:
// retries, exception helpers, a log profiler, the assembly path and the host window's interface.
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using log4net;

namespace CmnGeneral
{
	public static class TaskExtensions
	{
		public class RetryErrorInfo
		{
			public Exception Error { get; set; }
			public int ConsecutiveErrors { get; set; }
			public string Message { get; set; }
		}

		public class RetryOptions
		{
			public TimeSpan MinimumDelay { get; set; }
			public TimeSpan MaximumDelay { get; set; }
			public int MaximumTries { get; set; }	// 0: no limit
			public bool ExponentialBackoff { get; set; }
			public int TriesBeforeBackoff { get; set; }
			public Action<RetryErrorInfo> ReportError { get; set; }
			public CancellationToken CancellationToken { get; set; }
		}

		/// <summary>
		/// Runs the action until it succeeds. Each error is reported; then the action is tried again
		/// after the minimum delay, plus 1, 2, 4... seconds once TriesBeforeBackoff tries have failed,
		/// never waiting longer than MaximumDelay. The last error is thrown when the tries run out; a
		/// cancellation is never retried.
		/// </summary>
		public static async Task PerformWithRetryAsync(Func<Task> action, RetryOptions options)
		{
			for(int errors = 1; ; errors++)
			{
				options.CancellationToken.ThrowIfCancellationRequested();
				try
				{
					await action();
					return;
				}
				catch(Exception ex) when(!(ex is OperationCanceledException))
				{
					options.ReportError?.Invoke(new RetryErrorInfo() { Error = ex, ConsecutiveErrors = errors,
						Message = string.Format("Attempt {0} failed: {1}", errors, ex.Message) });
					if((options.MaximumTries > 0) && (errors >= options.MaximumTries))
						throw;
				}

				double seconds = options.MinimumDelay.TotalSeconds;
				if(options.ExponentialBackoff && (errors >= options.TriesBeforeBackoff))
					seconds += Math.Pow(2, errors - options.TriesBeforeBackoff);
				await Task.Delay(TimeSpan.FromSeconds(Math.Min(seconds, options.MaximumDelay.TotalSeconds)), options.CancellationToken);
			}
		}
	}

	public static class DebugHelp
	{
		public static Exception NEW_EXCEPTION(string format, params object[] args)
		{
			return new Exception(string.Format(format, args));
		}

		public static void StdException(ILog log, Exception ex, string message = "Caught exception")
		{
			log.Error(message, ex);
		}

		public static string ToStringDetailed(Exception ex)
		{
			return ex.ToString();
		}
	}

	/// <summary>
	/// Logs how long the work inside its using block took.
	/// </summary>
	public sealed class LogProfiler : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(LogProfiler));
		private readonly Stopwatch m_Watch = Stopwatch.StartNew();
		private readonly string m_Name;

		private LogProfiler(string name)
		{
			m_Name = name;
		}

		public static LogProfiler Format(string name)
		{
			return new LogProfiler(name);
		}

		public void Dispose()
		{
			log.InfoFormat("{0}: {1} ms", m_Name, m_Watch.ElapsedMilliseconds);
		}
	}

	public static class AssemblyExtensions
	{
		/// <summary>
		/// The path of the assembly's file where it was loaded from, before any shadow copy.
		/// </summary>
		public static string GetOriginalAssemblyPath(this Assembly assembly)
		{
			return new Uri(assembly.CodeBase).LocalPath;
		}
	}

	/// <summary>
	/// Implemented by the host application's main window.
	/// </summary>
	public interface IInvokeWindow : IWin32Window
	{
		/// <summary>
		/// Runs the action on the window's thread and returns when it is done.
		/// </summary>
		void ExecWindowThread(Action action);
	}
}
