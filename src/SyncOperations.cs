using CmnGeneral;
using PdbDataModel;
using PdbSyncLib;
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace PdbSyncAPI
{
	public static class SyncOperations
	{
		private const int PACKAGE_CHUNK_SIZE = 1048576;
		private const int TASK_POLL_INTERVAL = 500;	// ms

		/// <summary>
		/// Moves the source's packages after afterPackageID to the target, in order: those the target
		/// already holds are skipped or referenced, the others are sent in chunks. A sessionSizeLimit
		/// above 0 starts a new session once the bytes in the current one reach it; a package is never
		/// split between sessions. Progress is counted in bytes. Returns the bytes sent.
		/// </summary>
		public static async Task<long> ProcessPackages(ISyncSource src, ISyncTarget dst, Guid? afterPackageID, long sessionSizeLimit,
			IProgressManager progressManager, TaskProgress taskProgress)
		{
			taskProgress.TotalOperations = (await src.GetPackageListInfoAsync(afterPackageID)).TotalLength;
			taskProgress.CompletedOperations = 0;
			progressManager.Marshaller.Report(taskProgress);

			PackageInfo[] packages = await src.GetPackageInfoAsync(afterPackageID);
			ExistingPackages existing = await dst.IdentifyPackagesAlreadyPresentAsync(packages);

			long bytesSent = 0, sessionBytes = 0, bytesDone = 0;
			int applyOrder = 0;
			long sessionID = await dst.StartSessionAsync();
			foreach(PackageInfo package in packages)
			{
				if((existing.IgnoreList == null) || !existing.IgnoreList.Contains(package.ID))
				{
					if((sessionSizeLimit > 0) && (sessionBytes >= sessionSizeLimit))
					{
						await dst.FinalizeSessionAsync(sessionID, progressManager, taskProgress, taskProgress.TotalOperations - bytesDone);
						sessionID = await dst.StartSessionAsync();
						sessionBytes = 0;
						applyOrder = 0;
					}

					string signature = await src.ReadPackageSignatureAsync(package.ID);
					if((existing.ReferenceList != null) && existing.ReferenceList.Contains(package.ID))
						await dst.AddPackageReferenceAsync(sessionID, applyOrder, package.ID, signature);
					else
					{
						int position = 0;
						do
						{
							int count = (int)Math.Min(PACKAGE_CHUNK_SIZE, package.Length - position);
							await dst.AddPackageDataAsync(sessionID, applyOrder, await src.ReadPackageDataAsync(package.ID, position, count), position, signature);
							position += count;
							taskProgress.CompletedOperations = bytesDone + position;
							progressManager.Marshaller.Report(taskProgress);
						} while(position < package.Length);
						sessionBytes += position;
						bytesSent += position;
					}
					applyOrder++;
				}
				bytesDone += package.Length;
				taskProgress.CompletedOperations = bytesDone;
				progressManager.Marshaller.Report(taskProgress);
			}
			await dst.FinalizeSessionAsync(sessionID, progressManager, taskProgress, 0);
			return bytesSent;
		}

		/// <summary>
		/// Waits until the database's task has finished (a negative taskID means there is none) and
		/// throws its error. Then operationCount operations of taskProgress are left: 0 marks it done.
		/// </summary>
		public static async Task _CompleteTaskAsync(IPdbSyncRemotable sync, long taskID, IProgressManager progressManager,
			TaskProgress taskProgress, long operationCount)
		{
			if(taskID >= 0)
			{
				string error;
				while(!sync.IsTaskComplete(taskID, out error))
					await Task.Delay(TASK_POLL_INTERVAL, progressManager.CancelToken);
				if(error != null)
					throw DebugHelp.NEW_EXCEPTION("Database task {0} failed: {1}", taskID, error);
			}
			taskProgress.CompletedOperations = taskProgress.TotalOperations - operationCount;
			progressManager.Marshaller.Report(taskProgress);
		}

		/// <summary>
		/// The folder where downloaded published data is kept.
		/// </summary>
		public static readonly string PersistRootPath = Path.Combine(Path.GetTempPath(), "PdbSyncAPI");

		/// <summary>
		/// Downloads the published data of one table and region, publishBlockSize bytes at a time,
		/// into a file under PersistRootPath and returns its path. The signature is null, and no file
		/// is written, when the table and region have no published data.
		/// </summary>
		public static string RetrieveImportFile(IPdbSyncRemotable syncMaster, DateTime publishTime, int publishBlockSize, IPdbSchema schema,
			PdbDataContext.TABLE_ID tableID, string regionGUID, out string signature, Action<int> reportProgress,
			IProgressManager progressManager, TaskProgress taskProgress)
		{
			signature = syncMaster.ReadPublishedSignature(publishTime, tableID, regionGUID);
			if(signature == null)
				return null;

			Directory.CreateDirectory(PersistRootPath);
			string filePath = Path.Combine(PersistRootPath, tableID + "." + regionGUID + ".dat");
			using(FileStream file = File.Create(filePath))
			{
				ReadInBlocks((offset, count) => syncMaster.ReadPublishedData(publishTime, tableID, regionGUID, offset, count),
					publishBlockSize, file, reportProgress, progressManager.CancelToken);
			}
			return filePath;
		}

		/// <summary>
		/// Saves in the local database the region's latest master package as of the publication, so
		/// that the next synchronization starts from it.
		/// </summary>
		public static void ImportPublishedRegionPackages(IPdbSyncRemotable syncMaster, DateTime publishTime, int publishBlockSize,
			string regionGUID, IPdbSync syncLocal, IProgressManager progressManager, TaskProgress taskProgress)
		{
			Guid packageID = syncMaster.GetLatestRegionPackageID(publishTime, regionGUID);
			if(packageID == Guid.Empty)
				return;

			using(MemoryStream data = new MemoryStream())
			{
				ReadInBlocks((offset, count) => syncMaster.ReadPackageData2Async(packageID, (int)offset, count).GetAwaiter().GetResult(),
					publishBlockSize, data, count => { }, progressManager.CancelToken);
				syncLocal.SavePackage(syncMaster.ReadPackageSignature(packageID), data.ToArray());
			}
		}

		/// <summary>
		/// Reads blocks at increasing offsets into output until a block comes back short.
		/// </summary>
		private static void ReadInBlocks(Func<long, int, byte[]> readBlock, int blockSize, Stream output,
			Action<int> reportProgress, CancellationToken cancelToken)
		{
			byte[] block;
			do
			{
				cancelToken.ThrowIfCancellationRequested();
				block = readBlock(output.Position, blockSize);
				output.Write(block, 0, block.Length);
				reportProgress(block.Length);
			} while(block.Length == blockSize);
		}
	}
}
