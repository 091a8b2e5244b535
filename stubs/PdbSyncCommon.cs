// Stand-in for the maker's PdbSyncCommon library (types shared by the sync client and server),
// written from this project's calls.
using System;

namespace PdbSyncCommon
{
	/// <summary>
	/// Names a remote database; here the path of a stand-in database file.
	/// </summary>
	public class SyncConnectionSpec
	{
		private readonly string m_Connection;

		private SyncConnectionSpec(string connection)
		{
			m_Connection = connection;
		}

		public static bool TryParse(string text, out SyncConnectionSpec connection)
		{
			connection = string.IsNullOrWhiteSpace(text) ? null : new SyncConnectionSpec(text.Trim());
			return connection != null;
		}

		public override string ToString()
		{
			return m_Connection;
		}
	}

	public class DatabaseInfo
	{
		public Guid DataSetID;
		public string PublicKey;
		public SchemaVersion Schema;
	}

	public class SchemaVersion
	{
		public int MainSchema;
	}

	public class MasterPackageInfo
	{
		public Guid ID;
		public DateTime SignatureTime;
	}

	public class VersionRequirements
	{
		public string[] PublishedUpdates;
		public string[] AllowedClientVersions;
		public string MinimumVersion;
		public string MaximumVersion;
		public UpgradeRequirement Upgrade;
	}

	public class UpgradeRequirement
	{
		public string Version;
		public DateTime UpgradeBy;
	}

	public class PublishInfo
	{
		public DateTime PublishTime;
		public long StartingApplyOrder;
		public long EndingApplyOrder;
	}
}
