// Stand-in for the maker's PdbDataModel library (the data model of the database), written from
// this project's calls: apply commands, settings, and a small schema of three tables.
using System;
using System.Collections.Generic;
using CmnDatabaseExt;

namespace PdbDataModel
{
	public class PdbDataContext
	{
		public enum APPLY_CMD { APPLY_MASTER, APPLY_ACTIVE }

		public enum TABLE_ID { CODES, SITES, OBSERVATIONS }

		/// <summary>
		/// The command that tells a session to apply a package the database already holds.
		/// </summary>
		public static string MakeApplyCommand(APPLY_CMD cmd, Guid packageID, string signature)
		{
			return string.Join(" ", cmd, packageID, signature);
		}
	}

	public class PdbSettings
	{
		public enum PDB_DB_TYPE { MASTER, PUBLISHED_FIELD, PUBLISHED_DESK }

		public static string GetLocalSetting(SqlProcessor sqlProcessor, string name)
		{
			return sqlProcessor.Database.GetSetting(name);
		}
	}

	public interface IPdbSchema
	{
		IEnumerable<PdbDataContext.TABLE_ID> TableSyncOrder { get; }
		TableOps GetTableOps(PdbDataContext.TABLE_ID tableID);
	}

	public class TableOps
	{
		public TableAttr TableAttr;
	}

	public class TableAttr
	{
		public bool IsFilteredByRegion;
	}

	/// <summary>
	/// Codes are shared by every region; sites and their observations belong to a region.
	/// </summary>
	public class PdbSchema : IPdbSchema
	{
		public IEnumerable<PdbDataContext.TABLE_ID> TableSyncOrder
		{
			get { return new[] { PdbDataContext.TABLE_ID.CODES, PdbDataContext.TABLE_ID.SITES, PdbDataContext.TABLE_ID.OBSERVATIONS }; }
		}

		public TableOps GetTableOps(PdbDataContext.TABLE_ID tableID)
		{
			return new TableOps() { TableAttr = new TableAttr() { IsFilteredByRegion = tableID != PdbDataContext.TABLE_ID.CODES } };
		}
	}
}
