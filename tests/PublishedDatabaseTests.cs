/*
 * Tests fetching a published field database into an empty local database: the master's identity,
 * the chosen regions' tables and the master packages are copied, then the database is activated.
 * The constructor builds a master with six packages and five tables. Each test calls the shared
 * helper with a region list and a database type, then checks the local state or the thrown
 * message. One test runs a normal synchronization afterwards to show the local catches up on the
 * package past the publish range.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PdbDataModel;
using PdbSyncCommon;
using PdbSyncLib;
using Xunit;

namespace PdbSyncAPI.Tests
{
	public class PublishedDatabaseTests
	{
		private static readonly DateTime PublishTime = new DateTime(2026, 1, 4, 12, 0, 0, DateTimeKind.Utc);
		private const string CRS = "REGION_CRS_____";
		private readonly ProgressRecorder m_Progress = new ProgressRecorder();
		/// <summary>
		/// Only m_Local is created here; m_Master is assigned in the constructor from the package
		/// list.
		/// </summary>
		private readonly PdbDatabase m_Master, m_Local = new PdbDatabase();
		private readonly Package[] m_Packages;

		public PublishedDatabaseTests()
		{
			// Package 2 is tagged R2 and package 3 the CRS region, so the region tests can see
			// which packages are kept. Package 6 lies past the EndingApplyOrder of 5 set in the
			// helper.
			m_Packages = new[] { Databases.Package(1, "p1"), Databases.Package(2, "p2", "R2"), Databases.Package(3, "p3", CRS),
				Databases.Package(4, "p4"), Databases.Package(5, "p5"), Databases.Package(6, "p6") };
			m_Master = Databases.New(m_Packages);
			m_Master.AvailableRegions.Add("R2");
			m_Master.ActiveRegions.Add("R2");
			m_Master.PublishBlockSize = 4;
			foreach(var table in new[] { Tuple.Create(PdbDataContext.TABLE_ID.CODES, CRS), Tuple.Create(PdbDataContext.TABLE_ID.SITES, CRS),
				Tuple.Create(PdbDataContext.TABLE_ID.SITES, "R1"), Tuple.Create(PdbDataContext.TABLE_ID.SITES, "R2"), Tuple.Create(PdbDataContext.TABLE_ID.OBSERVATIONS, "R1") })
			{
				// Data names the table and the region, for example "SITES of R1", so assertions
				// can tell which tables reached the local database.
				m_Master.Tables.Add(new TableData() { Table = table.Item1, Region = table.Item2, Published = PublishTime, Data = table.Item1 + " of " + table.Item2 });
			}
		}

		private Task GetPublishedDatabaseAsync(string[] regions, PdbSettings.PDB_DB_TYPE eType = PdbSettings.PDB_DB_TYPE.PUBLISHED_FIELD)
		{
			SyncConnectionSpec masterConnection;
			SyncConnectionSpec.TryParse("master.xml", out masterConnection);
			// The publish range ends at apply order 5, which is why the first import stops at p5
			// and a later sync fetches p6.
			return SyncTasks.GetPublishedDatabaseAsync(m_Progress, new TaskProgress("Get published database", 0, null), m_Local, m_Master,
				new PublishInfo() { PublishTime = PublishTime, StartingApplyOrder = 3, EndingApplyOrder = 5 }, masterConnection, regions, eType, new PdbSchema());
		}

		[Fact]
		public async Task GetPublishedDatabaseAsyncImportsTheRegionAndCatchesUp()
		{
			await GetPublishedDatabaseAsync(new[] { "R1" });

			Assert.Equal(new[] { m_Master.DataSetID.ToString(), "KEY-1", "master.xml" },
				new[] { m_Local.DataSetID.ToString(), m_Local.PublicKey, m_Local.GetSetting("Master Connection") });
			Assert.Equal(new[] { "R1" }, m_Local.ActiveRegions);
			Assert.Equal(new[] { CRS, "R1", "R2" }, m_Local.PublishedRegions);
			Assert.Equal(new[] { "CODES of REGION_CRS_____", "SITES of R1", "SITES of REGION_CRS_____", "OBSERVATIONS of R1" },
				m_Local.Tables.Select(t => t.Data));
			Assert.Equal(new[] { "p1", "p3", "p4", "p5" }, m_Local.MasterPackages.Select(p => p.Data));
			Assert.True(m_Local.ConstraintsEnabled && m_Local.Activated);

			await SyncTasks.SynchronizeAsync(m_Progress, new TaskProgress("Synchronization", 0, null), m_Local, m_Master, null);

			Assert.Equal("p6", m_Local.MasterPackages.Last().Data);
		}

		[Fact]
		public async Task AllRegionsTheUserMayRetrieveAreTakenForStar()
		{
			await GetPublishedDatabaseAsync(new[] { "*" });

			Assert.Equal(new[] { "R1", "R2" }, m_Local.ActiveRegions);
			Assert.Contains("SITES of R2", m_Local.Tables.Select(t => t.Data));
			Assert.Equal(new[] { "p1", "p2", "p3", "p4", "p5" }, m_Local.MasterPackages.Select(p => p.Data));
		}

		[Fact]
		public async Task OtherDatabaseTypeIsRefused()
		{
			// Null regions are passed because the type check is expected to fail first; the empty
			// DataSetID shows nothing was imported.
			Exception error = await Assert.ThrowsAsync<Exception>(() => GetPublishedDatabaseAsync(null, PdbSettings.PDB_DB_TYPE.MASTER));

			Assert.Equal("Invalid database type!", error.Message);
			Assert.Equal(Guid.Empty, m_Local.DataSetID);
		}

		[Fact]
		public async Task FailedDownloadStopsTheImport()
		{
			// A file where the downloads' folder should be makes every download fail.
			if(Directory.Exists(SyncOperations.PersistRootPath))
				Directory.Delete(SyncOperations.PersistRootPath, true);
			File.WriteAllText(SyncOperations.PersistRootPath, "");
			try
			{
				Exception error = await Assert.ThrowsAsync<Exception>(() => GetPublishedDatabaseAsync(null));

				Assert.Equal("Error occurred while retrieving data!", error.Message);
				Assert.Empty(m_Local.Tables);
				Assert.False(m_Local.Activated);
			}
			finally
			{
				// Removing the file frees the path so other tests can create the downloads folder
				// there.
				File.Delete(SyncOperations.PersistRootPath);
			}
		}
	}
}
