using System;
using System.Collections.Generic;
using System.Threading;
using PdbSyncLib;

namespace PdbSyncAPI.Tests
{
	/// <summary>
	/// Records every task progress reported, as a status window would show it.
	/// </summary>
	public class ProgressRecorder : IProgressManager, IProgress<TaskProgress>
	{
		public readonly List<TaskProgress> Reported = new List<TaskProgress>();
		public readonly CancellationTokenSource CancelSource = new CancellationTokenSource();

		public IProgress<TaskProgress> Marshaller => this;
		public CancellationToken CancelToken => CancelSource.Token;

		public void Report(TaskProgress value)
		{
			lock(Reported) Reported.Add(value);
		}
	}
}
