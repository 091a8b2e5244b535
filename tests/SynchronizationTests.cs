/*
 * Tests synchronizing a local database with a remote one: packaging local changes, pushing active
 * packages, pulling master packages in size-limited sessions, and the checks that refuse a sync
 * before any transfer. Most tests build databases with the shared Databases helper. They run
 * SyncTasks.SynchronizeAsync or SyncOperations.ProcessPackages directly and compare package IDs,
 * byte counts and progress. The refusal theory feeds in one remote change and its expected message
 * per case, and SessionCounter wraps a target to count the sessions ProcessPackages opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using PdbSyncLib;
using Xunit;
using static CmnGeneral.TaskExtensions;

namespace PdbSyncAPI.Tests
{
	public class SynchronizationTests
	{
		private readonly ProgressRecorder m_Progress = new ProgressRecorder();
		private readonly TaskProgress m_TaskProgress = new TaskProgress("Synchronization", 0, null);
		/// <summary>
		/// Each data string here is 6 bytes long, which the byte counts in the tests below build
		/// on.
		/// </summary>
		private readonly Package m_M1 = Databases.Package(1, "site 1"), m_M2 = Databases.Package(2, "site 2"), m_M3 = Databases.Package(3, "site 3");

		[Fact]
		public async Task SynchronizeAsyncPushesLocalChangesAndPullsMasterPackages()
		{
			PdbDatabase local = Databases.New(m_M1), remote = Databases.New(m_M1, m_M2, m_M3);
			local.UnpackagedChanges.Add("insert site 7");

			await SyncTasks.SynchronizeAsync(m_Progress, m_TaskProgress, local, remote, null);

			Assert.Equal("insert site 7", remote.ActivePackages.Single().Data);
			Assert.Equal(new[] { m_M1.ID, m_M2.ID, m_M3.ID }, local.MasterPackages.IDs());
			Assert.Equal("site 3", local.MasterPackages.Last().Data);
			SyncReport report = remote.SyncReports.Single();
			// 13 is the length of the pushed "insert site 7", and 12 is "site 2" plus "site 3"
			// pulled, 6 bytes each, since the local already held site 1.
			Assert.Equal(new long[] { 13, 12 }, new[] { report.BytesPushed, report.BytesPulled });
			Assert.Null(report.Error);
			Assert.NotEqual(default(DateTime), report.Ended);
			Assert.Single(local.SyncTracks);
		}

		[Fact]
		public async Task PackageLocalChangesAsyncMakesOneActivePackage()
		{
			PdbDatabase local = Databases.New();
			local.UnpackagedChanges.AddRange(new[] { "insert site 7", "delete site 8" });

			await SyncTasks.PackageLocalChangesAsync(m_Progress, m_TaskProgress, local);

			// Both changes go into a single package, joined by a newline in the order they were
			// added.
			Assert.Equal("insert site 7\ndelete site 8", local.ActivePackages.Single().Data);
			Assert.False(local.AnyUnpackagedChanges());
			Assert.Equal(1, m_TaskProgress.CompletedOperations);
			Assert.Equal(1, m_TaskProgress.TotalOperations);
		}

		[Fact]
		public async Task RemoteAsLocalGetsNewerMasterPackagesAndGivesItsActivePackages()
		{
			PdbDatabase local = Databases.New(m_M1, m_M2), remote = Databases.New(m_M1);
			Package remoteChange = Databases.Package(0, "remote change");
			remote.ActivePackages.Add(remoteChange);

			// With the remote also given as the fifth argument, the test expects the remote to
			// take the local's newer master package M2 and to hand its own active package to the
			// local.
			await SyncTasks.SynchronizeAsync(m_Progress, m_TaskProgress, local, remote, remote);

			Assert.Equal(new[] { m_M1.ID, m_M2.ID }, remote.MasterPackages.IDs());
			Assert.Equal(new[] { remoteChange.ID }, local.ActivePackages.IDs());
		}

		[Fact]
		public async Task BoundedPullOnlyPullsUpToTheApplyOrderAndPushesNothing()
		{
			PdbDatabase local = Databases.New(m_M1), remote = Databases.New(m_M1, m_M2, m_M3);
			local.UnpackagedChanges.Add("insert site 7");

			// The arguments 2 and true bound the pull at apply order 2 and, as the test expects,
			// leave the unpackaged local change unpushed.
			await SyncTasks.SynchronizeAsync(m_Progress, m_TaskProgress, local, remote, null, null, 2, true);

			Assert.Equal(new[] { m_M1.ID, m_M2.ID }, local.MasterPackages.IDs());
			Assert.Empty(remote.ActivePackages);
		}

		[Fact]
		public async Task ActivePushSkipsPackagesTheRemoteHolds()
		{
			PdbDatabase local = Databases.New(), remote = Databases.New();
			Package held = Databases.Package(0, "held"), fresh = Databases.Package(0, "fresh");
			local.ActivePackages.AddRange(new[] { held, fresh });
			remote.ActivePackages.Add(held);

			long bytesSent = await SyncOperations.ProcessPackages(new SyncActivePackageSource(local, null, m_Progress, m_TaskProgress),
				new SyncRemoteDatabaseActivePackageTarget(remote, m_Progress, m_TaskProgress), null, 0, m_Progress, m_TaskProgress);

			// 5 is the length of "fresh": the package the remote already holds is skipped and not
			// sent, yet progress still completes.
			Assert.Equal(5, bytesSent);
			Assert.Equal(new[] { held.ID, fresh.ID }, remote.ActivePackages.IDs());
			Assert.Equal(m_TaskProgress.TotalOperations, m_TaskProgress.CompletedOperations);
		}

		[Fact]
		public async Task MasterPullReferencesLocalActiveCopiesAndSplitsSessionsAtTheLimit()
		{
			// The local's active package was signed into the remote's master package 2.
			Package signed = Databases.Package(2, "insert site 7");
			PdbDatabase local = Databases.New(m_M1), remote = Databases.New(m_M1, signed, m_M3, Databases.Package(4, "site 4"));
			// The local active copy shares the master package's ID, so the pull is expected to
			// reference it rather than send its data, and then drop it from the active list.
			local.ActivePackages.Add(new Package() { ID = signed.ID, Region = "R1", Data = signed.Data });
			SessionCounter dst = new SessionCounter(new SyncLocalDatabaseMasterPackageTarget(local, m_Progress, m_TaskProgress));

			long bytesSent = await SyncOperations.ProcessPackages(new SyncMasterPackageSource(remote, null, m_Progress, m_TaskProgress),
				dst, m_M1.ID, 6, m_Progress, m_TaskProgress);

			// Only "site 3" and "site 4" are sent, 6 bytes each, giving 12; with a limit of 6 each
			// package fills a session, hence two sessions.
			Assert.Equal(12, bytesSent);
			Assert.Equal(2, dst.Sessions);
			Assert.Equal(remote.MasterPackages.IDs(), local.MasterPackages.IDs());
			Assert.Empty(local.ActivePackages);
		}

		[Fact]
		public async Task FailedDatabaseTaskIsThrown()
		{
			SyncLocalDatabaseMasterPackageTarget dst = new SyncLocalDatabaseMasterPackageTarget(Databases.New(), m_Progress, m_TaskProgress);
			long sessionID = await dst.StartSessionAsync();
			// The reference names M1, which the empty database lacks; the test expects the failure
			// to surface only when the session is finalized.
			await dst.AddPackageReferenceAsync(sessionID, 0, m_M1.ID, "MASTER " + m_M1.ID + " R1 1 2026-01-02T00:00:00Z");

			Exception error = await Assert.ThrowsAsync<Exception>(() => dst.FinalizeSessionAsync(sessionID, m_Progress, m_TaskProgress, 0));

			Assert.EndsWith("Package " + m_M1.ID + " is not in this database!", error.Message);
		}

		/// <summary>
		/// Each case makes one change to an otherwise matching remote and pairs it with the message
		/// the sync must refuse with.
		/// </summary>
		public static IEnumerable<object[]> Refusals()
		{
			yield return Refusal(r => r.DataSetID = Guid.NewGuid(), "The databases come from different data sets!");
			yield return Refusal(r => r.PublicKey = "KEY-2", "The master key has changed!  Retrieve a new field database.");
			yield return Refusal(r => r.VersionRequirements.AllowedClientVersions = new[] { "1.0", "2.0.0.0" },
				"Sync client version 1.0.0.0 is not supported by the remote database!");
			yield return Refusal(r => r.VersionRequirements.MinimumVersion = "1.0.0.1", "The remote database requires at least client version 1.0.0.1!");
			yield return Refusal(r => r.VersionRequirements.MaximumVersion = "0.9", "The remote database requires client versions no later than 0.9!");
			// An upgrade whose date has passed refuses the sync; the same requirement with a
			// future date only warns, as the last test shows.
			yield return Refusal(r => r.VersionRequirements.Upgrade = new PdbSyncCommon.UpgradeRequirement() { Version = "2.0", UpgradeBy = DateTime.UtcNow.AddDays(-1) },
				"The remote database requires at least client version 2.0!");
			// Replacing the remote's region is expected to leave the local's selected region
			// unavailable.
			yield return Refusal(r => r.ActiveRegions[0] = "R2", "Not all selected regions are available!");
			yield return Refusal(r => r.MainSchema = 2, "Cannot pull from remote database since it uses a newer schema!");
		}

		/// <summary>
		/// Wraps a case as the object array that xUnit's MemberData passes to the theory's
		/// parameters.
		/// </summary>
		private static object[] Refusal(Action<PdbDatabase> changeRemote, string message)
		{
			return new object[] { changeRemote, message };
		}

		[Theory]
		[MemberData(nameof(Refusals))]
		public async Task ChecksBeforeTheTransferRefuseWithTheirMessage(Action<PdbDatabase> changeRemote, string message)
		{
			PdbDatabase local = Databases.New(m_M1), remote = Databases.New(m_M1);
			changeRemote(remote);

			Exception error = await Assert.ThrowsAsync<Exception>(() => SyncTasks.SynchronizeAsync(m_Progress, m_TaskProgress, local, remote, null, null, 0, true));

			Assert.Equal(message, error.Message);
			// The absence of a sync report shows the refusal came before any transfer started.
			Assert.Empty(remote.SyncReports);
		}

		[Fact]
		public async Task UpgradeBeforeItsDateIsOnlyAWarning()
		{
			PdbDatabase local = Databases.New(m_M1), remote = Databases.New(m_M1, m_M2);
			remote.VersionRequirements.Upgrade = new PdbSyncCommon.UpgradeRequirement() { Version = "2.0", UpgradeBy = DateTime.UtcNow.AddDays(1) };

			await SyncTasks.SynchronizeAsync(m_Progress, m_TaskProgress, local, remote, null);

			Assert.StartsWith("WARNING: The remote database will require at least client version 2.0 by ", m_TaskProgress.Messages.Single());
			// The sync still runs and pulls M2, giving the local two master packages.
			Assert.Equal(2, local.MasterPackages.Count);
		}

		/// <summary>
		/// Counts the sessions that ProcessPackages starts on the target.
		/// </summary>
		private class SessionCounter : ISyncTarget
		{
			private readonly ISyncTarget m_Target;
			public int Sessions;

			public SessionCounter(ISyncTarget target) { m_Target = target; }

			public RetryOptions RetryOptions { get => m_Target.RetryOptions; set => m_Target.RetryOptions = value; }
			/// <summary>
			/// The count is taken before delegating, so a session that fails to start is still
			/// counted.
			/// </summary>
			public Task<long> StartSessionAsync() { Sessions++; return m_Target.StartSessionAsync(); }
			public Task FinalizeSessionAsync(long sessionID, IProgressManager progressManager, TaskProgress taskProgress, long operationCount)
				=> m_Target.FinalizeSessionAsync(sessionID, progressManager, taskProgress, operationCount);
			public Task<ExistingPackages> IdentifyPackagesAlreadyPresentAsync(PackageInfo[] candidatePackages)
				=> m_Target.IdentifyPackagesAlreadyPresentAsync(candidatePackages);
			public Task AddPackageDataAsync(long sessionID, int applyOrder, byte[] data, int packagePosition, string signature)
				=> m_Target.AddPackageDataAsync(sessionID, applyOrder, data, packagePosition, signature);
			public Task AddPackageReferenceAsync(long sessionID, int applyOrder, Guid packageID, string signature)
				=> m_Target.AddPackageReferenceAsync(sessionID, applyOrder, packageID, signature);
		}
	}
}
