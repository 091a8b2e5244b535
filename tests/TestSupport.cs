using System;
using System.Collections.Generic;
using System.Linq;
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

	public static class Databases
	{
		public static readonly Guid DataSet = Guid.NewGuid();

		/// <summary>
		/// A database of the test data set, with region R1 active, holding the given master packages.
		/// </summary>
		public static PdbDatabase New(params Package[] masterPackages)
		{
			PdbDatabase database = new PdbDatabase() { DataSetID = DataSet, PublicKey = "KEY-1" };
			database.AvailableRegions.Add("R1");
			database.ActiveRegions.Add("R1");
			database.MasterPackages.AddRange(masterPackages);
			return database;
		}

		public static Package Package(long applyOrder, string data, string region = "R1")
		{
			return new Package() { ID = Guid.NewGuid(), Region = region, ApplyOrder = applyOrder,
				SignatureTime = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddDays(applyOrder), Data = data };
		}

		public static Guid[] IDs(this IEnumerable<Package> packages)
		{
			return packages.Select(p => p.ID).ToArray();
		}
	}
}
