// Stand-in for the maker's PdbSyncLib library (the sync connections to a database), written from
// this project's calls. PdbDatabase stands in for both the local and the remote database: its
// content is an XML file that a person can write by hand (the README shows one).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using PdbDataModel;
using PdbDataModel.Entities;
using PdbSyncCommon;

namespace PdbSyncLib
{
	public interface IProgressManager
	{
		IProgress<TaskProgress> Marshaller { get; }
		CancellationToken CancelToken { get; }
	}

	public class TaskProgress
	{
		private readonly List<string> m_Messages = new List<string>();

		public string Name { get; }
		public TaskProgress Parent { get; }
		public float TaskWeight { get; set; } = 1f;
		public long TotalOperations { get; set; }
		public long CompletedOperations { get; set; }
		public string ErrorMsg { get; set; }

		public TaskProgress(string name, long totalOperations, TaskProgress parent)
		{
			Name = name;
			TotalOperations = totalOperations;
			Parent = parent;
		}

		public string[] Messages
		{
			get { lock(m_Messages) return m_Messages.ToArray(); }
		}

		public TaskProgress CreateSubTask(string name, long totalOperations = 0)
		{
			return new TaskProgress(name, totalOperations, this);
		}

		public void AddMessage(string message)
		{
			lock(m_Messages) m_Messages.Add(message);
		}
	}

	public class PackageListInfo
	{
		public long TotalLength;
	}

	public class PackageInfo
	{
		public Guid ID;
		public long Length;
	}

	public class PackageInfoSet
	{
		public PackageInfo[] MasterPackages;
		public PackageInfo[] ActivePackages;
	}

	/// <summary>
	/// A connection to a database that may be remote.
	/// </summary>
	public interface IPdbSyncRemotable : IDisposable
	{
		ClaimsPrincipal ActiveClaims { get; }

		Task<DatabaseInfo> GetSyncDatabaseInfoAsync();
		VersionRequirements GetVersionRequirements();
		Region[] GetAvailableRegions();
		string[] GetActiveRegions();
		string[] GetOriginalPublishedRegions();

		/// <summary>
		/// Packages the database's unpackaged changes, if any; taskID is then the packaging task.
		/// </summary>
		bool CheckForRemoteChanges(ref long taskID);
		bool IsTaskComplete(long taskID, out string error);

		Task<long> ReportSyncStarted2Async(string mainAppVersion, string clientVersion, string[] regions, string sqlVersion, string user);
		void ReportSyncEnded(long syncID, string error, long bytesPushed, long bytesPulled);

		Task<MasterPackageInfo> GetLatestMasterPackage2Async();
		Task<MasterPackageInfo> DetermineStartingPoint2Async(Guid latestPackageID, string[] regions);
		Task<PackageListInfo> GetMasterPackageListInfo3Async(Guid afterPackageID, string[] regions, long maxMasterApplyOrder);
		Task<PackageInfo[]> GetMasterPackageInfo3Async(Guid afterPackageID, string[] regions, long maxMasterApplyOrder);
		Task<PackageListInfo> GetActivePackageListInfo2Async(Guid? afterPackageID, string[] regions);
		Task<PackageInfo[]> GetActivePackageInfo2Async(Guid? afterPackageID, string[] regions);
		Task<PackageInfoSet> FindExistingPackagesAsync(Guid[] packageIDs, bool bCheckMasterPackages);
		string ReadPackageSignature(Guid packageID);
		Task<string> ReadPackageSignature2Async(Guid packageID);
		Task<byte[]> ReadPackageData2Async(Guid packageID, int offset, int count);

		Task<long> StartSession2Async();
		Task AddSessionData2Async(long sessionID, int applyOrder, byte[] data, int packagePosition, string signature);
		Task<long> FinalizeSession2Async(long sessionID);

		void GetDatabaseInfo2(out Guid databaseID, out Guid dataSetID, out string publicKey, out string parentKey,
			out string subject, out string label, out string comment, out string scriptDB);
		string[] GetPublishedRegionList(DateTime publishTime);
		Region[] GetAllowedRetrievalRegions();
		long GetPublishedDataSize(DateTime publishTime, string[] regions, out int publishBlockSize);
		string ReadPublishedSignature(DateTime publishTime, PdbDataContext.TABLE_ID tableID, string regionGUID);
		byte[] ReadPublishedData(DateTime publishTime, PdbDataContext.TABLE_ID tableID, string regionGUID, long offset, int count);

		/// <summary>
		/// The region's latest master package signed by the given time; Guid.Empty when there is none.
		/// </summary>
		Guid GetLatestRegionPackageID(DateTime signedBy, string regionGUID);
	}

	/// <summary>
	/// A connection to a local database.
	/// </summary>
	public interface IPdbSync : IPdbSyncRemotable
	{
		bool AnyUnpackagedChanges();

		/// <summary>
		/// Returns the ID of the packaging task, -1 when there is nothing to package.
		/// </summary>
		long PackageLocalChanges();
		string GetSqlEngineVersion();
		void AddSyncTrack(DateTime start, DateTime end);
		Task<long> FinalizeSessionWithRollbackAsync(long sessionID);

		void ConfigurePublishedDatabase(Guid dataSetID, SyncConnectionSpec masterConnection, string publicKey,
			string[] publishedRegions, string[] activeRegions, string parentKey, string subject, string label,
			string comment, string scriptDB, PdbSettings.PDB_DB_TYPE eType);
		void EnableTableConstraints(bool bEnable);
		void ImportTableData(PdbDataContext.TABLE_ID tableID, string dataFilePath, string signature,
			Action<int> reportProgress, CancellationToken cancelToken);

		/// <summary>
		/// Saves a package, filed as its signature says, without applying it.
		/// </summary>
		void SavePackage(string signature, byte[] data);
		void ActivateNewDatabase();
	}

	public class Setting
	{
		[XmlAttribute] public string Name;
		[XmlAttribute] public string Value;
	}

	/// <summary>
	/// Data kept as text, so that a person can write it by hand.
	/// </summary>
	public class TextData
	{
		[XmlText] public string Data;

		internal byte[] Bytes
		{
			get { return Encoding.UTF8.GetBytes(Data ?? ""); }
		}
	}

	public class Package : TextData
	{
		[XmlAttribute] public Guid ID;
		[XmlAttribute] public string Region;
		[XmlAttribute] public long ApplyOrder;
		[XmlAttribute] public DateTime SignatureTime;
	}

	/// <summary>
	/// A table's data for one region as of a publication.
	/// </summary>
	public class TableData : TextData
	{
		[XmlAttribute] public PdbDataContext.TABLE_ID Table;
		[XmlAttribute] public string Region;
		[XmlAttribute] public DateTime Published;
	}

	public class SyncReport
	{
		[XmlAttribute] public long ID;
		[XmlAttribute] public string User;
		[XmlAttribute] public string ClientVersion;
		[XmlAttribute] public DateTime Started;
		[XmlAttribute] public DateTime Ended;
		[XmlAttribute] public long BytesPushed;
		[XmlAttribute] public long BytesPulled;
		[XmlAttribute] public string Error;
	}

	public class SyncTrack
	{
		[XmlAttribute] public DateTime Start;
		[XmlAttribute] public DateTime End;
	}

	/// <summary>
	/// The stand-in database, loaded from its XML file by Open and saved to it by Dispose; a missing
	/// file is a new empty database. Master packages are applied in ApplyOrder; active packages are
	/// local changes not yet signed into a master package. Packages of REGION_CRS_____ belong to
	/// every region. Its tasks finish at once.
	/// </summary>
	public class PdbDatabase : IPdbSync
	{
		private const string CROSS_REGION = "REGION_CRS_____";
		private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(PdbDatabase));

		public Guid DatabaseID;
		public Guid DataSetID;
		public string PublicKey;
		public int MainSchema = 1;
		public int PublishBlockSize = 65536;
		public bool ConstraintsEnabled;
		public bool Activated;
		public List<Setting> Settings = new List<Setting>();
		[XmlArrayItem("Region")] public List<string> AvailableRegions = new List<string>();
		[XmlArrayItem("Region")] public List<string> ActiveRegions = new List<string>();
		[XmlArrayItem("Region")] public List<string> PublishedRegions = new List<string>();
		public VersionRequirements VersionRequirements = new VersionRequirements();
		public List<Package> MasterPackages = new List<Package>();
		public List<Package> ActivePackages = new List<Package>();
		[XmlArrayItem("Change")] public List<string> UnpackagedChanges = new List<string>();
		public List<TableData> Tables = new List<TableData>();
		public List<SyncReport> SyncReports = new List<SyncReport>();
		public List<SyncTrack> SyncTracks = new List<SyncTrack>();

		private class SessionEntry
		{
			public string Signature;
			public readonly MemoryStream Data = new MemoryStream();
		}

		private readonly Dictionary<long, SortedDictionary<int, SessionEntry>> m_Sessions = new Dictionary<long, SortedDictionary<int, SessionEntry>>();
		private readonly Dictionary<long, string> m_TaskErrors = new Dictionary<long, string>();
		private long m_LastID;

		[XmlIgnore] public string Path;
		[XmlIgnore] public ClaimsPrincipal ActiveClaims { get; set; }

		public static PdbDatabase Open(string path)
		{
			PdbDatabase database = new PdbDatabase();
			if(File.Exists(path))
			{
				using(FileStream stream = File.OpenRead(path))
					database = (PdbDatabase)Serializer.Deserialize(stream);
			}
			database.Path = path;
			return database;
		}

		public void Dispose()
		{
			using(FileStream stream = File.Create(Path))
				Serializer.Serialize(stream, this);
		}

		public string GetSetting(string name)
		{
			return Settings.Where(s => s.Name == name).Select(s => s.Value).FirstOrDefault();
		}

		#region database information

		public Task<DatabaseInfo> GetSyncDatabaseInfoAsync()
		{
			return Task.FromResult(new DatabaseInfo() { DataSetID = DataSetID, PublicKey = PublicKey, Schema = new SchemaVersion() { MainSchema = MainSchema } });
		}

		public VersionRequirements GetVersionRequirements()
		{
			return VersionRequirements;
		}

		public Region[] GetAvailableRegions()
		{
			return AvailableRegions.Select(r => new Region() { GUID = r }).ToArray();
		}

		public string[] GetActiveRegions()
		{
			return ActiveRegions.ToArray();
		}

		public string[] GetOriginalPublishedRegions()
		{
			return PublishedRegions.ToArray();
		}

		public string GetSqlEngineVersion()
		{
			return "PdbDatabase " + typeof(PdbDatabase).Assembly.GetName().Version;
		}

		#endregion

		#region changes and tasks

		public bool AnyUnpackagedChanges()
		{
			return UnpackagedChanges.Any();
		}

		public long PackageLocalChanges()
		{
			if(!AnyUnpackagedChanges())
				return -1;
			ActivePackages.Add(new Package() { ID = Guid.NewGuid(), Region = ActiveRegions.FirstOrDefault() ?? CROSS_REGION,
				SignatureTime = DateTime.UtcNow, Data = string.Join("\n", UnpackagedChanges) });
			UnpackagedChanges.Clear();
			return NewTask(null);
		}

		public bool CheckForRemoteChanges(ref long taskID)
		{
			if(!AnyUnpackagedChanges())
				return false;
			taskID = PackageLocalChanges();
			return true;
		}

		public bool IsTaskComplete(long taskID, out string error)
		{
			error = m_TaskErrors[taskID];
			return true;
		}

		private long NewTask(string error)
		{
			m_TaskErrors[++m_LastID] = error;
			return m_LastID;
		}

		#endregion

		#region sync reports

		public Task<long> ReportSyncStarted2Async(string mainAppVersion, string clientVersion, string[] regions, string sqlVersion, string user)
		{
			SyncReport report = new SyncReport() { ID = SyncReports.Count + 1, User = user, ClientVersion = clientVersion, Started = DateTime.UtcNow };
			SyncReports.Add(report);
			return Task.FromResult(report.ID);
		}

		public void ReportSyncEnded(long syncID, string error, long bytesPushed, long bytesPulled)
		{
			SyncReport report = SyncReports.First(r => r.ID == syncID);
			report.Ended = DateTime.UtcNow;
			report.Error = error;
			report.BytesPushed = bytesPushed;
			report.BytesPulled = bytesPulled;
		}

		public void AddSyncTrack(DateTime start, DateTime end)
		{
			SyncTracks.Add(new SyncTrack() { Start = start, End = end });
		}

		#endregion

		#region packages

		private Package FindPackage(Guid packageID)
		{
			return MasterPackages.Concat(ActivePackages).FirstOrDefault(p => p.ID == packageID);
		}

		private Package HeldPackage(Guid packageID)
		{
			Package package = FindPackage(packageID);
			if(package == null)
				throw new InvalidOperationException("Package " + packageID + " is not in this database!");
			return package;
		}

		private static MasterPackageInfo MasterInfo(Package package)
		{
			return package == null ? new MasterPackageInfo() : new MasterPackageInfo() { ID = package.ID, SignatureTime = package.SignatureTime };
		}

		private static PackageInfo[] Infos(IEnumerable<Package> packages)
		{
			return packages.Select(p => new PackageInfo() { ID = p.ID, Length = p.Bytes.LongLength }).ToArray();
		}

		private static PackageListInfo ListInfo(IEnumerable<Package> packages)
		{
			return new PackageListInfo() { TotalLength = packages.Sum(p => p.Bytes.LongLength) };
		}

		private static bool InRegions(Package package, string[] regions)
		{
			return (regions == null) || (package.Region == CROSS_REGION) || regions.Contains(package.Region);
		}

		private Package LatestMasterPackage()
		{
			return MasterPackages.OrderBy(p => p.ApplyOrder).LastOrDefault();
		}

		private IEnumerable<Package> MasterPackagesAfter(Guid afterPackageID, string[] regions, long maxMasterApplyOrder)
		{
			long afterApplyOrder = MasterPackages.Where(p => p.ID == afterPackageID).Select(p => p.ApplyOrder).FirstOrDefault();
			return MasterPackages.Where(p => (p.ApplyOrder > afterApplyOrder) && ((maxMasterApplyOrder <= 0) || (p.ApplyOrder <= maxMasterApplyOrder))
				&& InRegions(p, regions)).OrderBy(p => p.ApplyOrder);
		}

		private IEnumerable<Package> ActivePackagesAfter(Guid? afterPackageID, string[] regions)
		{
			IEnumerable<Package> packages = ActivePackages;
			if(afterPackageID.HasValue)
				packages = packages.SkipWhile(p => p.ID != afterPackageID.Value).Skip(1);
			return packages.Where(p => InRegions(p, regions));
		}

		public Task<MasterPackageInfo> GetLatestMasterPackage2Async()
		{
			return Task.FromResult(MasterInfo(LatestMasterPackage()));
		}

		public Task<MasterPackageInfo> DetermineStartingPoint2Async(Guid latestPackageID, string[] regions)
		{
			return Task.FromResult(MasterInfo(MasterPackages.FirstOrDefault(p => p.ID == latestPackageID) ?? LatestMasterPackage()));
		}

		public Task<PackageListInfo> GetMasterPackageListInfo3Async(Guid afterPackageID, string[] regions, long maxMasterApplyOrder)
		{
			return Task.FromResult(ListInfo(MasterPackagesAfter(afterPackageID, regions, maxMasterApplyOrder)));
		}

		public Task<PackageInfo[]> GetMasterPackageInfo3Async(Guid afterPackageID, string[] regions, long maxMasterApplyOrder)
		{
			return Task.FromResult(Infos(MasterPackagesAfter(afterPackageID, regions, maxMasterApplyOrder)));
		}

		public Task<PackageListInfo> GetActivePackageListInfo2Async(Guid? afterPackageID, string[] regions)
		{
			return Task.FromResult(ListInfo(ActivePackagesAfter(afterPackageID, regions)));
		}

		public Task<PackageInfo[]> GetActivePackageInfo2Async(Guid? afterPackageID, string[] regions)
		{
			return Task.FromResult(Infos(ActivePackagesAfter(afterPackageID, regions)));
		}

		public Task<PackageInfoSet> FindExistingPackagesAsync(Guid[] packageIDs, bool bCheckMasterPackages)
		{
			return Task.FromResult(new PackageInfoSet() {
				ActivePackages = Infos(ActivePackages.Where(p => packageIDs.Contains(p.ID))),
				MasterPackages = bCheckMasterPackages ? Infos(MasterPackages.Where(p => packageIDs.Contains(p.ID))) : null });
		}

		/// <summary>
		/// The signature names the package: kind, ID, region, apply order and signature time.
		/// </summary>
		public string ReadPackageSignature(Guid packageID)
		{
			Package package = FindPackage(packageID);
			if(package == null)
				return null;
			return string.Join(" ", MasterPackages.Contains(package) ? "MASTER" : "ACTIVE", package.ID, package.Region,
				package.ApplyOrder, package.SignatureTime.ToString("o"));
		}

		public Task<string> ReadPackageSignature2Async(Guid packageID)
		{
			return Task.FromResult(ReadPackageSignature(packageID));
		}

		public Task<byte[]> ReadPackageData2Async(Guid packageID, int offset, int count)
		{
			return Task.FromResult(Slice(HeldPackage(packageID).Bytes, offset, count));
		}

		private static byte[] Slice(byte[] data, long offset, int count)
		{
			return data.Skip((int)offset).Take(count).ToArray();
		}

		public void SavePackage(string signature, byte[] data)
		{
			string[] parts = signature.Split(' ');
			Package package = new Package() { ID = Guid.Parse(parts[1]), Region = parts[2], ApplyOrder = long.Parse(parts[3]),
				SignatureTime = ParseTime(parts[4]), Data = Encoding.UTF8.GetString(data) };
			List<Package> packages = parts[0] == "MASTER" ? MasterPackages : ActivePackages;
			packages.RemoveAll(p => p.ID == package.ID);
			packages.Add(package);
		}

		private static DateTime ParseTime(string text)
		{
			return DateTime.Parse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
		}

		#endregion

		#region sessions

		public Task<long> StartSession2Async()
		{
			m_Sessions[++m_LastID] = new SortedDictionary<int, SessionEntry>();
			return Task.FromResult(m_LastID);
		}

		/// <summary>
		/// Collects the package at applyOrder: data at its position, or, with null data, a
		/// MakeApplyCommand that names a package this database already holds.
		/// </summary>
		public Task AddSessionData2Async(long sessionID, int applyOrder, byte[] data, int packagePosition, string signature)
		{
			SessionEntry entry;
			if(!m_Sessions[sessionID].TryGetValue(applyOrder, out entry))
				m_Sessions[sessionID][applyOrder] = entry = new SessionEntry();
			entry.Signature = signature;
			if(data != null)
			{
				entry.Data.Position = packagePosition;
				entry.Data.Write(data, 0, data.Length);
			}
			return Task.FromResult(0);
		}

		public Task<long> FinalizeSession2Async(long sessionID)
		{
			return Task.FromResult(FinalizeSession(sessionID, false));
		}

		/// <summary>
		/// Also rolls back the active packages that the session's master packages now hold.
		/// </summary>
		public Task<long> FinalizeSessionWithRollbackAsync(long sessionID)
		{
			return Task.FromResult(FinalizeSession(sessionID, true));
		}

		private long FinalizeSession(long sessionID, bool bRollBackActivePackages)
		{
			string error = null;
			try
			{
				foreach(SessionEntry entry in m_Sessions[sessionID].Values)
				{
					string signature = entry.Signature;
					byte[] data = entry.Data.ToArray();
					if(signature.StartsWith("APPLY_"))
					{
						string[] command = signature.Split(new[] { ' ' }, 3);
						data = HeldPackage(Guid.Parse(command[1])).Bytes;
						signature = command[2];
					}
					SavePackage(signature, data);
				}
				if(bRollBackActivePackages)
					ActivePackages.RemoveAll(a => MasterPackages.Any(m => m.ID == a.ID));
			}
			catch(Exception ex)
			{
				error = ex.Message;
			}
			m_Sessions.Remove(sessionID);
			return NewTask(error);
		}

		#endregion

		#region published databases

		private void SetSetting(string name, string value)
		{
			Settings.RemoveAll(s => s.Name == name);
			Settings.Add(new Setting() { Name = name, Value = value });
		}

		public void GetDatabaseInfo2(out Guid databaseID, out Guid dataSetID, out string publicKey, out string parentKey,
			out string subject, out string label, out string comment, out string scriptDB)
		{
			databaseID = DatabaseID;
			dataSetID = DataSetID;
			publicKey = PublicKey;
			parentKey = GetSetting("Parent Key");
			subject = GetSetting("Subject");
			label = GetSetting("Label");
			comment = GetSetting("Comment");
			scriptDB = GetSetting("Script DB");
		}

		/// <summary>
		/// Makes this new database part of the master's data set.
		/// </summary>
		public void ConfigurePublishedDatabase(Guid dataSetID, SyncConnectionSpec masterConnection, string publicKey,
			string[] publishedRegions, string[] activeRegions, string parentKey, string subject, string label,
			string comment, string scriptDB, PdbSettings.PDB_DB_TYPE eType)
		{
			DataSetID = dataSetID;
			PublicKey = publicKey;
			PublishedRegions = publishedRegions.ToList();
			ActiveRegions = activeRegions.ToList();
			SetSetting("Master Connection", masterConnection.ToString());
			SetSetting("Parent Key", parentKey);
			SetSetting("Subject", subject);
			SetSetting("Label", label);
			SetSetting("Comment", comment);
			SetSetting("Script DB", scriptDB);
			SetSetting("Database Type", eType.ToString());
		}

		private IEnumerable<TableData> PublishedTables(DateTime publishTime)
		{
			return Tables.Where(t => t.Published == publishTime);
		}

		public string[] GetPublishedRegionList(DateTime publishTime)
		{
			return PublishedTables(publishTime).Select(t => t.Region).Distinct().ToArray();
		}

		public Region[] GetAllowedRetrievalRegions()
		{
			return GetAvailableRegions();
		}

		public long GetPublishedDataSize(DateTime publishTime, string[] regions, out int publishBlockSize)
		{
			publishBlockSize = PublishBlockSize;
			return PublishedTables(publishTime).Where(t => (t.Region == CROSS_REGION) || regions.Contains(t.Region)).Sum(t => t.Bytes.LongLength);
		}

		/// <summary>
		/// The signature names the data: table, region and publish time.
		/// </summary>
		public string ReadPublishedSignature(DateTime publishTime, PdbDataContext.TABLE_ID tableID, string regionGUID)
		{
			TableData table = PublishedTables(publishTime).FirstOrDefault(t => (t.Table == tableID) && (t.Region == regionGUID));
			return table == null ? null : string.Join(" ", table.Table, table.Region, table.Published.ToString("o"));
		}

		public byte[] ReadPublishedData(DateTime publishTime, PdbDataContext.TABLE_ID tableID, string regionGUID, long offset, int count)
		{
			return Slice(PublishedTables(publishTime).First(t => (t.Table == tableID) && (t.Region == regionGUID)).Bytes, offset, count);
		}

		public Guid GetLatestRegionPackageID(DateTime signedBy, string regionGUID)
		{
			return MasterPackages.Where(p => (p.Region == regionGUID) && (p.SignatureTime <= signedBy)).OrderBy(p => p.ApplyOrder).Select(p => p.ID).LastOrDefault();
		}

		public void ImportTableData(PdbDataContext.TABLE_ID tableID, string dataFilePath, string signature,
			Action<int> reportProgress, CancellationToken cancelToken)
		{
			cancelToken.ThrowIfCancellationRequested();
			string[] parts = signature.Split(' ');
			byte[] data = File.ReadAllBytes(dataFilePath);
			Tables.RemoveAll(t => (t.Table == tableID) && (t.Region == parts[1]));
			Tables.Add(new TableData() { Table = tableID, Region = parts[1], Published = ParseTime(parts[2]), Data = Encoding.UTF8.GetString(data) });
			reportProgress(data.Length);
		}

		public void EnableTableConstraints(bool bEnable)
		{
			ConstraintsEnabled = bEnable;
		}

		public void ActivateNewDatabase()
		{
			Activated = true;
		}

		#endregion
	}
}
