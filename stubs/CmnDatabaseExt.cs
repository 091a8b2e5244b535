// Stand-in for the maker's CmnDatabaseExt library (SQL Server helpers), written from this
// project's calls: a connection string here is the path of a stand-in database file (PdbSyncLib).
using System;
using log4net;
using PdbSyncLib;

namespace CmnDatabaseExt
{
	public class SqlConnectionString
	{
		private readonly string m_Connection;

		public SqlConnectionString(string connection)
		{
			m_Connection = connection;
		}

		public static bool IsNullOrEmpty(SqlConnectionString connection)
		{
			return (connection == null) || string.IsNullOrEmpty(connection.m_Connection);
		}

		public override string ToString()
		{
			return m_Connection;
		}
	}

	/// <summary>
	/// Opens the stand-in database that the connection names.
	/// </summary>
	public sealed class SqlProcessor : IDisposable
	{
		public PdbDatabase Database { get; }

		public SqlProcessor(SqlConnectionString connection, bool bUseTransaction)
		{
			Database = PdbDatabase.Open(connection.ToString());
		}

		public void Dispose()
		{
		}
	}

	public static class LogExtensions
	{
		public static void SqlException(this ILog log, Exception ex)
		{
			log.Error("Database error", ex);
		}
	}
}
