// Stand-in for the maker's PdbLoginCommon library (the sign-in service), written from this
// project's calls: it signs the current user in without asking and opens the stand-in database
// (PdbSyncLib.PdbDatabase) that the connection names.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using CmnDatabaseExt;
using CmnGeneral;
using PdbSyncCommon;
using PdbSyncLib;

namespace PdbLoginCommon
{
	public static class LoginManager
	{
		public static Task<IPdbSyncRemotable> GetRemotableSyncConnectionAsync(IInvokeWindow parent, SyncConnectionSpec connection)
		{
			return Task.FromResult<IPdbSyncRemotable>(Open(connection.ToString(), null));
		}

		public static Task<IPdbSync> GetLocalSyncConnectionAsync(IInvokeWindow parent, SqlConnectionString connection, ClaimsPrincipal claims = null)
		{
			return Task.FromResult<IPdbSync>(Open(connection.ToString(), claims));
		}

		private static PdbDatabase Open(string path, ClaimsPrincipal claims)
		{
			PdbDatabase database = PdbDatabase.Open(path);
			database.ActiveClaims = claims ?? new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim(ClaimTypes.Name, Environment.UserName) }, "stand-in"));
			return database;
		}
	}
}
