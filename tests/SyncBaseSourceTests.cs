/*
 * Checks that a package read that fails on every try is retried up to MaximumTries, and that only
 * the third and later failures are reported as messages and progress.
 */
using System;
using System.Threading.Tasks;
using PdbSyncLib;
using Xunit;

namespace PdbSyncAPI.Tests
{
	public class SyncBaseSourceTests
	{
		[Fact]
		public async Task FailedCallIsRetriedAndOnlyThirdAndLaterErrorsReachTheProgress()
		{
			ProgressRecorder progress = new ProgressRecorder();
			TaskProgress taskProgress = new TaskProgress("Pull", 0, null);
			SyncMasterPackageSource src = new SyncMasterPackageSource(new PdbDatabase(), null, progress, taskProgress);
			src.RetryOptions.MaximumTries = 4;
			// A 10 ms cap keeps the waits between the four tries short.
			src.RetryOptions.MaximumDelay = TimeSpan.FromMilliseconds(10);

			Exception error = await Assert.ThrowsAsync<InvalidOperationException>(() => src.ReadPackageDataAsync(Guid.NewGuid(), 0, 100));

			Assert.Equal(new[] { "Attempt 3 failed: " + error.Message, "Attempt 4 failed: " + error.Message }, taskProgress.Messages);
			Assert.Equal(2, progress.Reported.Count);
		}
	}
}
