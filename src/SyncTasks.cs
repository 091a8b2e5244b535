/*
 * Drives synchronization between a local database and a remote master, plus the download of a
 * published database into a fresh local one. The UI entry points open a StatusForm, obtain
 * connections through LoginManager, and call the progress-reporting workers. They print errors
 * into the form rather than throwing them. SynchronizeAsync gathers both sides' information
 * concurrently and checks version requirements, data set and key. It then picks push and pull
 * directions from schema levels and master-package history, and brackets the transfers with
 * ReportSyncStarted2Async and ReportSyncEnded. GetPublishedDatabaseAsync streams table files from
 * a retrieval task to an import loop while constraints are off, then imports region packages,
 * optionally runs a pull-only SynchronizeAsync, and activates the database.
 */
using CmnDatabaseExt;
using CmnGeneral;
using log4net;
using Microsoft.Win32;
using PdbDataModel;
using PdbDataModel.Entities;
using PdbLoginCommon;
using PdbLoginCommon.SecureUpdater;
using PdbSyncClientLib;
using PdbSyncCommon;
using PdbSyncLib;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PdbSyncAPI
{
	/// <summary>
	/// Static helpers with no shared mutable state; every method works only on the connections,
	/// progress objects and forms passed to it.
	/// </summary>
	public static class SyncTasks
	{
		/// <summary>
		/// Logger named after the declaring type, resolved through reflection on the current
		/// method.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Passed as the session size limit to both master-package transfers in SynchronizeAsync,
		/// while active-package transfers pass 0; the value is 16777216, which is 2^24.
		/// </summary>
		private const int MASTER_PACKAGE_SESSION_SIZE_LIMIT = 16777216;	// First apply can be greater than the limit on the remote

		/// <summary>
		/// With no local connection, or on any read failure, the stored value is skipped. A parent
		/// window shows SelectMasterForm when bAlwaysPrompt is set or nothing valid was stored.
		/// Without a parent, the result may be null and callers must handle that.
		/// </summary>
		public static async Task<SyncConnectionSpec> GetMasterConnectionAsync(SqlConnectionString localConnection,
			IInvokeWindow selectionParent = null, bool bAlwaysPrompt = false)
		{
			// Written inside the Task.Run lambda through the out argument and read after the
			// await, so the stored value and the dialog result share this one variable.
			SyncConnectionSpec masterConnection = null;
			try
			{
				if(!SqlConnectionString.IsNullOrEmpty(localConnection))
				{
					// Get the MasterConnection from Local_SETTINGS
					await Task.Run(() =>
					{
						using(SqlProcessor sqlQuery = new SqlProcessor(localConnection, false))
						{
							// A setting that fails to parse is only logged, so the method
							// continues to the prompt or returns what TryParse left.
							if(!SyncConnectionSpec.TryParse(PdbSettings.GetLocalSetting(sqlQuery, "Master Connection"), out masterConnection))
							{
								log.Error($"Invalid master connection specified in \"{localConnection}\"");
							}
						}
					});
				}
			}
			catch { }	// Ignore errors

			if(selectionParent != null)
			{
				// bAlwaysPrompt lets the user replace a valid stored connection; the form starts
				// preloaded with the current value, which may be null.
				if(bAlwaysPrompt || (masterConnection == null))
				{
					// Prompt the user for the master connection
					selectionParent.ExecWindowThread(() =>
					{
						using(SelectMasterForm selectionForm = new SelectMasterForm() { MasterConnection = masterConnection })
						{
							// Anything other than OK throws OperationCanceledException inside the
							// window-thread callback instead of returning null.
							if(selectionForm.ShowDialog(selectionParent) != DialogResult.OK)
								throw new OperationCanceledException();
							masterConnection = selectionForm.MasterConnection;
						}
					});
				}
			}

			return masterConnection;
		}

		/// <summary>
		/// Needs only the local connection; no master is contacted. Errors during packaging are
		/// printed into the status form. The outer handlers cover failures in creating or showing
		/// the form itself and fall back to a message box.
		/// </summary>
		public static async Task PackageLocalChangesAsync(IInvokeWindow parent, SqlConnectionString localConnection)
		{
			try
			{
				using(StatusForm statusForm = new StatusForm())
				{
					try
					{
						statusForm.Text = "Package Local Changes";
						statusForm.Show(parent);
						statusForm.ProgressMarshaller.Report(new OperationProgress("Initiating connections...", null));

						// Get the remote and local connections
						using(IPdbSync syncLocal = await LoginManager.GetLocalSyncConnectionAsync(parent, localConnection))
						{
							// Package local changes
							await PackageLocalChangesAsync(statusForm, new TaskProgress("Package local changes", 0, null), syncLocal);
							// Reached only when packaging finished without throwing; otherwise the
							// catch blocks below print the error instead.
							statusForm.ProgressMarshaller.Report(new OperationProgress("Packaging complete.", 100, "Complete"));
                        }
                    }
					catch(SecurityException ex)
					{
						log.ErrorFormat("Caught exception: {0}", ex);
						statusForm.PrintLine(ex.Message);
					}
					catch(Exception ex)
					{
						DebugHelp.StdException(log, ex);
						statusForm.PrintLine(ex.Message);
					}

					// Set on both success and failure so the user can close the form. Awaiting the
					// close keeps the using block, and the form, alive until then.
					statusForm.IsComplete = true;
					await statusForm.WaitForUserClose();
				}
			}
			catch(SecurityException ex)
			{
				log.ErrorFormat("Caught exception: {0}", ex);
				MessageBox.Show(ex.Message);
			}
			catch(Exception ex)
			{
				log.ErrorFormat("Caught exception: {0}", ex);
				MessageBox.Show(ex.Message);
			}
		}

		/// <summary>
		/// Sets a single operation, has the local store package its changes on a pool thread, and
		/// receives a task ID. SyncOperations._CompleteTaskAsync then follows that task and reports
		/// through progressManager. SynchronizeAsync reuses this before pushing.
		/// </summary>
		public static async Task PackageLocalChangesAsync(IProgressManager progressManager, TaskProgress taskProgress, IPdbSync syncLocal)
		{
			taskProgress.TotalOperations = 1;
			progressManager.Marshaller.Report(taskProgress);
			long packageTaskID = await Task.Run(() => syncLocal.PackageLocalChanges());
			await SyncOperations._CompleteTaskAsync(syncLocal, packageTaskID, progressManager, taskProgress, 0);
		}

        /// <summary>
        /// Each attempt uses a new status form. The master connection is opened before the local
        /// one because the local login takes the master's ActiveClaims. Any failure, including a
        /// missing master setting, offers Retry or Cancel after the form is closed.
        /// </summary>
        public static async Task DoSynchronize(IInvokeWindow parent, SqlConnectionString localConnection, SyncConnectionSpec remoteConnection = null, string caption = "RaldaVo Synchronization")
		{
			try
			{
				bool bRetry;
				do
				{
					bRetry = false;
					using(StatusForm statusForm = new StatusForm())
					{
						statusForm.Text = "Synchronization";
						statusForm.Show(parent);

						try
						{
							statusForm.ProgressMarshaller.Report(new OperationProgress("Initiating connections...", null));
							// remoteConnection is the parameter itself, so a value found on the
							// first attempt is reused by every retry without a second lookup.
							if(remoteConnection == null)
							{
								// No parent is passed here, so no selection dialog appears; a
								// missing or invalid setting becomes the exception below and leads
								// to the retry prompt.
								remoteConnection = await GetMasterConnectionAsync(localConnection);
								if(remoteConnection == null)
									throw DebugHelp.NEW_EXCEPTION("Could not determine master connection!");
							}

							// Get the remote and local connections
							using(IPdbSyncRemotable syncMaster = await LoginManager.GetRemotableSyncConnectionAsync(parent, remoteConnection))
							using(IPdbSync syncLocal = await LoginManager.GetLocalSyncConnectionAsync(parent, localConnection, syncMaster.ActiveClaims))
							{
								// Synchronize: Push then Pull
								await SynchronizeAsync(statusForm, new TaskProgress("Synchronization", 0, null), syncLocal, syncMaster, null);
								statusForm.ProgressMarshaller.Report(new OperationProgress("Synchronization complete.", 100, "Complete"));
							}
						}
						catch(SecurityException ex)
						{
							log.ErrorFormat("Caught exception: {0}", ex);
							statusForm.ShowErrorState();
							statusForm.PrintLine(ex.Message);
							// Both catch paths request a retry; success leaves bRetry false and
							// ends the loop after the form closes.
							bRetry = true;
						}
						catch(Exception ex)
						{
							DebugHelp.StdException(log, ex);
							statusForm.ShowErrorState();
							statusForm.PrintLine(ex.Message);
							bRetry = true;
						}

						statusForm.IsComplete = true;
						await statusForm.WaitForUserClose();
					}

					// Asked only after the user closes the status form; Cancel clears the flag and
					// ends the loop.
					if(bRetry && (MessageBox.Show(parent, "Retry synchronization?", caption, MessageBoxButtons.RetryCancel, MessageBoxIcon.Question) == DialogResult.Cancel))
						bRetry = false;
				} while(bRetry);
			}
			catch(SecurityException ex)
			{
				log.ErrorFormat("Caught exception: {0}", ex);
				MessageBox.Show(parent, ex.Message);
			}
			catch(Exception ex)
			{
				log.ErrorFormat("Caught exception: {0}", ex);
				MessageBox.Show(parent, ex.Message);
			}
		}

		/// <summary>
		/// syncRemoteAsLocal is the remote seen as an IPdbSync. When it is null, as both callers in
		/// this class pass, master-package pushes and active-package pulls are skipped. A
		/// maxMasterApplyOrder above 0 turns off pushing and bounds the master-package pull, and
		/// bPullOnly turns pushing off as well. The remote is told when the sync starts and ends,
		/// even if the transfer fails.
		/// </summary>
		public static async Task SynchronizeAsync(IProgressManager progressManager, TaskProgress taskProgress,
			IPdbSync syncLocal, IPdbSyncRemotable syncRemote, IPdbSync syncRemoteAsLocal,
			string[] selectedPullRegions = null, long maxMasterApplyOrder = 0, bool bPullOnly = false)
		{
			using(LogProfiler.Format("Performing a synchronization"))
			{
				// Determine what to push and pull
				Version assemblyVersion = typeof(SyncTasks).Assembly.GetName().Version;

				string[] availableRegions = null;
				string[] publishedRegions = null;
				string[] activeRegions = null;
				VersionRequirements versionRequirements = null;

				DateTime synchronizeStart = DateTime.UtcNow;

				// Any non-null selection is rejected, so syncRegions below always takes the
				// activeRegions branch.
				if(selectedPullRegions != null)
					throw new NotSupportedException("Cannot specify regions!");

				// Parent for the information, remote-packaging, local-packaging and
				// package-identification subtasks; its own weight is 0 while local packaging gets
				// weight 10.
				TaskProgress preparationProgress = taskProgress.CreateSubTask("Prepare for synchronization");
				preparationProgress.TaskWeight = 0f;

				// Sized at 8 although the two tasks below add 3 and 4 increments; the count is
				// forced to TotalOperations once all checks pass.
				TaskProgress getInfoProgress = preparationProgress.CreateSubTask("Retrieve database information", 8);

				progressManager.Marshaller.Report(getInfoProgress);

				// Get remote database information
				DatabaseInfo remoteDbInfo = null;
				bool bRemoteUnpackaged = false;
				// The remote and local queries run concurrently. Each task writes only its own
				// variables, which are read after both are awaited. Both count on getInfoProgress,
				// so that counter is incremented under a lock.
				Task taskRemote = Task.Run(async () =>
				{
					// GUIDs of every region the remote offers; they would be used only for a "*"
					// selection.
					availableRegions = syncRemote.GetAvailableRegions().Select(r => r.GUID).ToArray();

					remoteDbInfo = await syncRemote.GetSyncDatabaseInfoAsync();
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);

					versionRequirements = syncRemote.GetVersionRequirements();
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);

					// Package remote changes if needed (from other users)
					long remoteTaskID = -1;
					// Reports whether the remote holds unpackaged changes and may set a packaging
					// task ID. When an ID is given, the client waits for that task and clears the
					// flag, so the later warning appears only when no task could be followed.
					bRemoteUnpackaged = syncRemote.CheckForRemoteChanges(ref remoteTaskID);
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);
					if(bRemoteUnpackaged && (remoteTaskID >= 0))
					{
						TaskProgress packageRemoteTask = preparationProgress.CreateSubTask("Package remote changes", 1);
						packageRemoteTask.AddMessage("Changes have been made to the remote database that have not yet been packaged.");
						packageRemoteTask.AddMessage("Please wait - synchronization will resume when the remote is done packaging changes.");
						await SyncOperations._CompleteTaskAsync(syncRemote, remoteTaskID, progressManager, packageRemoteTask, 0);
						bRemoteUnpackaged = false;
					}
				});

				// Get local database information
				DatabaseInfo localDbInfo = null;
				bool bAnyUnpackagedChanges = false;
				// Runs alongside taskRemote against the local store: published regions, active
				// regions, database info, and whether unpackaged local changes exist.
				Task taskLocal = Task.Run(async () =>
				{
					publishedRegions = syncLocal.GetOriginalPublishedRegions();
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);
					activeRegions = syncLocal.GetActiveRegions();
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);
					localDbInfo = await syncLocal.GetSyncDatabaseInfoAsync();
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);
					bAnyUnpackagedChanges = syncLocal.AnyUnpackagedChanges();
					lock(getInfoProgress) { getInfoProgress.CompletedOperations++; }
					progressManager.Marshaller.Report(getInfoProgress);
				});

				// Both tasks are awaited before any of their variables are read; an exception from
				// either one surfaces here.
				await taskRemote;
				await taskLocal;

				// The update notification is not awaited, so synchronization continues while it
				// runs.
				if (versionRequirements.PublishedUpdates != null)
				{ UpdateHandler.Inst.NotifyOfAvailableUpdatesAsync(versionRequirements.PublishedUpdates); }
				// Check if the remote database is okay to talk to this client
				if (versionRequirements.AllowedClientVersions != null)
				{
					if (!versionRequirements.AllowedClientVersions.Select(v => new Version(v)).ToArray().Contains(assemblyVersion))
						throw DebugHelp.NEW_EXCEPTION("Sync client version {0} is not supported by the remote database!", assemblyVersion);
				}
				// Both bounds are inclusive: a client exactly at MinimumVersion or MaximumVersion
				// passes.
				if (versionRequirements.MinimumVersion != null && assemblyVersion < new Version(versionRequirements.MinimumVersion))
					throw DebugHelp.NEW_EXCEPTION("The remote database requires at least client version {0}!", versionRequirements.MinimumVersion);
				if (versionRequirements.MaximumVersion != null && assemblyVersion > new Version(versionRequirements.MaximumVersion))
					throw DebugHelp.NEW_EXCEPTION("The remote database requires client versions no later than {0}!", versionRequirements.MaximumVersion);
				// A pending upgrade is a warning until UpgradeBy and a hard failure from then on.
				// A client below the required version syncs with a message before the deadline and
				// is refused at or after it.
				if (versionRequirements.Upgrade != null && !string.IsNullOrEmpty(versionRequirements.Upgrade.Version) &&
					assemblyVersion < new Version(versionRequirements.Upgrade.Version))
				{
					if (DateTime.UtcNow >= versionRequirements.Upgrade.UpgradeBy)
						throw DebugHelp.NEW_EXCEPTION("The remote database requires at least client version {0}!", versionRequirements.Upgrade.Version);
					string upgradeMessage = string.Format("WARNING: The remote database will require at least client version {0} by {1}!",
						versionRequirements.Upgrade.Version, versionRequirements.Upgrade.UpgradeBy.ToLongDateString());
					taskProgress.AddMessage(upgradeMessage);
				}

				// Validate inputs
				string[] syncRegions;
				if (selectedPullRegions == null)
					syncRegions = activeRegions;
				else if (selectedPullRegions.Contains("*"))
					syncRegions = availableRegions;
				else
					syncRegions = selectedPullRegions;

				// Both databases must share the data set and the exact public key, compared
				// ordinally; a mismatch stops the sync before the remote is told it started.
				if (remoteDbInfo.DataSetID != localDbInfo.DataSetID)
					throw DebugHelp.NEW_EXCEPTION("The databases come from different data sets!");
				if (!remoteDbInfo.PublicKey.Equals(localDbInfo.PublicKey, StringComparison.Ordinal))
					throw DebugHelp.NEW_EXCEPTION("The master key has changed!  Retrieve a new field database.");

				// Verify that the remote proposes a region which we accept
				string[] remoteActiveRegions = null;
				await Task.Run(() => remoteActiveRegions = syncRemote.GetActiveRegions());

				// Every sync region must be active at both ends. For example, local {A,B} and
				// remote {B,C} intersect to {B}. Since syncRegions here is the local active list
				// {A,B}, region A is missing and the sync throws.
				IEnumerable<string> availableActiveRegions = activeRegions.Intersect(remoteActiveRegions);
				if (syncRegions.Where(s => !availableActiveRegions.Contains(s)).Any())
					throw DebugHelp.NEW_EXCEPTION("Not all selected regions are available!");
				// Reached only when the remote reported changes but gave no packaging task to wait
				// for.
				if (bRemoteUnpackaged)
					taskProgress.AddMessage("WARNING: Remote has unpackaged changes that will not be retrieved!");

                bool bPerformPush = !bPullOnly;
				bool bPerformPull = true;

				// The catch-up sync from GetPublishedDatabaseAsync arrives here, and this branch
				// skips the schema comparison entirely.
				if(maxMasterApplyOrder > 0)
				{
					// Just try to grab as much as possible now - push will come later
					bPerformPush = false;
				}
				else if(remoteDbInfo.Schema.MainSchema != localDbInfo.Schema.MainSchema)
				{
					string oldDbName, newDbName;
					if(remoteDbInfo.Schema.MainSchema > localDbInfo.Schema.MainSchema)
					{
						oldDbName = "local";
						newDbName = "remote";
						bPerformPull = false;
					}
					else
					{
						oldDbName = "remote";
						newDbName = "local";
						bPerformPush = false;
					}

					if(bPullOnly)
					{
						if(!bPerformPull)
							throw new Exception("Cannot pull from remote database since it uses a newer schema!");
					}
					else
					{
						taskProgress.AddMessage("WARNING: The " + newDbName + " database uses a newer schema, so the " + oldDbName +
							" database cannot be updated.  A one-way synchronization will be performed.");
					}
				}

				// Marks the information stage done regardless of how many increments were counted.
				getInfoProgress.CompletedOperations = getInfoProgress.TotalOperations;

				string mainAppVersion = FindMainAppVersion();
				string sqlVersion = syncLocal.GetSqlEngineVersion();

				// Initiate the sync period at the remote
				long syncID = await syncRemote.ReportSyncStarted2Async(mainAppVersion, assemblyVersion.ToString(), syncRegions,
					sqlVersion, Environment.UserDomainName + "\\" + Environment.UserName);

				// The error is held rather than thrown so ReportSyncEnded always follows
				// ReportSyncStarted2Async; it is rethrown afterwards.
				Exception syncError = null;

				long bytesPushed = 0;
				long bytesPulled = 0;
				try
				{
					// Uses the flag read before the sync started, so local changes made after that
					// read are not packaged here.
					if(bAnyUnpackagedChanges)
					{
						// Package local changes when needed
						TaskProgress packageTaskProgress = preparationProgress.CreateSubTask("Package local changes");
						packageTaskProgress.TaskWeight = 10;
						await PackageLocalChangesAsync(progressManager, packageTaskProgress, syncLocal);
					}

					// First remote operation establishes RTT.  Do this before sending the master package to avoid a long delay later
					TaskProgress identifyPackagesProgress = preparationProgress.CreateSubTask("Identify packages to transfer", 3);
					MasterPackageInfo latestLocalMasterPackageInfo = await syncLocal.GetLatestMasterPackage2Async();
					identifyPackagesProgress.CompletedOperations++;
					progressManager.Marshaller.Report(identifyPackagesProgress);

					// The second step establishes the current point of the remote.  Subsequent PackageOperation "block" calls come back immediately.
					MasterPackageInfo latestCommonMasterPackageInfo = await syncRemote.DetermineStartingPoint2Async(latestLocalMasterPackageInfo.ID, selectedPullRegions);
					identifyPackagesProgress.CompletedOperations++;
					progressManager.Marshaller.Report(identifyPackagesProgress);

					// Determine if all packages in common have been committed here
					bool bCommonMasterPackageFound = latestCommonMasterPackageInfo.ID.Equals(latestLocalMasterPackageInfo.ID);
					if(!bCommonMasterPackageFound)
					{
						bCommonMasterPackageFound =
							(await Task.Run(() => syncLocal.ReadPackageSignature(latestCommonMasterPackageInfo.ID))) != null;
					}

					// Without a common point, newer remote signature times mean the local copy is
					// too old. That is fatal only when no push would run; otherwise local changes
					// are still pushed with a warning. Clearing the info skips both master-package
					// transfers.
					if(!bCommonMasterPackageFound)
					{
						// We couldn't get to the latest master package to do push, but pulls will be fine
						if(latestCommonMasterPackageInfo.SignatureTime.ToUniversalTime() > latestLocalMasterPackageInfo.SignatureTime.ToUniversalTime())
						{
							string tooOldMessage = "The local database is too old to be brought up to date with the remote database.";
							if(!bPerformPush)
								throw new Exception(tooOldMessage);

							taskProgress.AddMessage(tooOldMessage + "  Once any local changes are pushed, you will need to retrieve a new database.");
						}
						else if(syncRemoteAsLocal != null)
						{
							string remoteOldMessage = "The remote database is too old to be brought up to date with the local database.";
							if(!bPerformPull)
								throw new Exception(remoteOldMessage);

							taskProgress.AddMessage(remoteOldMessage + "  Recent changes will be pulled but the remote database should be discarded afterward.");
						}

						// Don't miss master packages up front, but don't try to send anything either
						latestCommonMasterPackageInfo = null;
					}

					identifyPackagesProgress.CompletedOperations++;
					progressManager.Marshaller.Report(identifyPackagesProgress);

					// True when local has master packages beyond the common point.
					// Short-circuiting avoids dereferencing the cleared info, and it makes pushing
					// and pulling master packages mutually exclusive.
					bool bSendingMasterPackages = bCommonMasterPackageFound && !latestLocalMasterPackageInfo.ID.Equals(latestCommonMasterPackageInfo.ID);

					// Send master packages
					if(bPerformPush && bCommonMasterPackageFound && bSendingMasterPackages && (syncRemoteAsLocal != null))
					{
						TaskProgress masterPackageTaskProgress = taskProgress.CreateSubTask("Push master packages to remote");
						try
						{
							SyncMasterPackageSource src = new SyncMasterPackageSource(syncLocal, syncRegions, progressManager, masterPackageTaskProgress);
							SyncRemoteDatabaseMasterPackageTarget dst = new SyncRemoteDatabaseMasterPackageTarget(syncRemoteAsLocal, progressManager, masterPackageTaskProgress);
							bytesPushed += await SyncOperations.ProcessPackages(src, dst, latestCommonMasterPackageInfo.ID,
								MASTER_PACKAGE_SESSION_SIZE_LIMIT, progressManager, masterPackageTaskProgress);
						}
						catch(Exception ex)
						{
							DebugHelp.StdException(log, ex, "Error pushing master packages");
							masterPackageTaskProgress.ErrorMsg = ex.Message;
						}
					}

					if(bPerformPush)
					{
						// Send local packages to remote
						TaskProgress activeTaskProgress = taskProgress.CreateSubTask("Push local changes");
						SyncActivePackageSource src = new SyncActivePackageSource(syncLocal, syncRegions, progressManager, activeTaskProgress);
						SyncRemoteDatabaseActivePackageTarget dst = new SyncRemoteDatabaseActivePackageTarget(syncRemote, progressManager, activeTaskProgress);
						// Active transfers start from no fixed package and pass 0 as the session
						// size limit.
						bytesPushed += await SyncOperations.ProcessPackages(src, dst, null, 0, progressManager, activeTaskProgress);

						// The success message is added only when the subtask counted more than one
						// operation.
						if(activeTaskProgress.TotalOperations > 1)
							activeTaskProgress.AddMessage("Local changes sent successfully.");
					}
					// Pulls from the common point into the local store; the source receives
					// maxMasterApplyOrder, which may limit how far the pull reaches.
					if(bPerformPull && bCommonMasterPackageFound && !bSendingMasterPackages)
					{
						// Retrieve master packages from the remote
						TaskProgress pullMasterPackagesProgress = taskProgress.CreateSubTask("Pull master packages from remote");
						SyncMasterPackageSource src = new SyncMasterPackageSource(syncRemote, syncRegions, progressManager, pullMasterPackagesProgress, maxMasterApplyOrder);
						SyncLocalDatabaseMasterPackageTarget dst = new SyncLocalDatabaseMasterPackageTarget(syncLocal, progressManager, pullMasterPackagesProgress);
						bytesPulled += await SyncOperations.ProcessPackages(src, dst, latestCommonMasterPackageInfo.ID,
							MASTER_PACKAGE_SESSION_SIZE_LIMIT, progressManager, pullMasterPackagesProgress);
					}
					if(bPerformPull && (syncRemoteAsLocal != null))
					{
						// Retrieve active packages from the remote
						TaskProgress pullActiveTaskProgress = taskProgress.CreateSubTask("Pull updates from remote");
						SyncActivePackageSource src = new SyncActivePackageSource(syncRemoteAsLocal, syncRegions, progressManager, pullActiveTaskProgress);
						SyncLocalDatabaseActivePackageTarget dst = new SyncLocalDatabaseActivePackageTarget(syncLocal, progressManager, pullActiveTaskProgress);
						bytesPulled += await SyncOperations.ProcessPackages(src, dst, null, 0, progressManager, pullActiveTaskProgress);
					}
				}
				catch(Exception ex)
				{
					syncError = ex;
				}

				// Reports the detailed error text, or null, with the byte counts of both
				// directions, whether or not the transfers succeeded.
				await Task.Run(() => syncRemote.ReportSyncEnded(syncID,
					syncError == null ? null : DebugHelp.ToStringDetailed(syncError), bytesPushed, bytesPulled));

				// Wraps the held error in a new exception with the same message, keeping the
				// original as its inner exception.
				if(syncError != null)
					throw new Exception(syncError.Message, syncError);

				// A sync track, from the start time to now in UTC, is added only after a
				// successful sync.
				await Task.Run(() => syncLocal.AddSyncTrack(synchronizeStart, DateTime.UtcNow));
			}
		}

		/// <summary>
		/// Deletes the persisted download folder and configures syncLocal from the publication. It
		/// then downloads and imports every table with constraints off and saves region packages.
		/// It catches up with a pull-only sync when needed, and re-enables constraints before
		/// activating the database.
		/// </summary>
		public static async Task GetPublishedDatabaseAsync(IProgressManager progressManager, TaskProgress taskProgress,
			IPdbSync syncLocal, IPdbSyncRemotable syncMaster,
			PublishInfo publishInfo, SyncConnectionSpec masterConnection, string[] selectedRegions,
			PdbSettings.PDB_DB_TYPE eType, IPdbSchema schema)
		{
			// Shared with the progress callbacks: once the import loop fails, the retrieval task's
			// next progress call throws TaskCanceledException and stops further downloads.
			bool bAbort = false;
			using(LogProfiler.Format("Getting a published database"))
			{
				TaskProgress preparationProgress = taskProgress.CreateSubTask("Prepare for download");
				preparationProgress.TaskWeight = 0f;

				TaskProgress getInfoProgress = preparationProgress.CreateSubTask("Retrieve database information", 8);

				progressManager.Marshaller.Report(getInfoProgress);

				// Removes files left by an earlier download, recursively, before anything new is
				// fetched.
				await Task.Run(() =>
				{
					if(Directory.Exists(SyncOperations.PersistRootPath))
						Directory.Delete(SyncOperations.PersistRootPath, true);
				});

				Guid publishID = Guid.Empty;
				Guid publisherID = Guid.Empty;
				string publicKey = null, parentKey = null, subject = null, label = null, comment = null, scriptDB = null;

				// Get the lis of regions that will be delivered by this publication.
				string[] publishedRegions = null;
				await Task.Run(() =>
				{
					syncMaster.GetDatabaseInfo2(out publishID, out publisherID, out publicKey, out parentKey,
						out subject, out label, out comment, out scriptDB);

					// Get the list of regions that are now available so they will be propagated to the user's database
					publishedRegions = syncMaster.GetPublishedRegionList(publishInfo.PublishTime);

					// Use all regions the user may retrieve when no specific regions are requested
					if((selectedRegions == null) || selectedRegions.Contains("*"))
					{
						selectedRegions = syncMaster.GetAllowedRetrievalRegions().Select(r => r.GUID).ToArray();
					}

					// Configure the local database with the information from the remote
					switch(eType)
					{
						case PdbSettings.PDB_DB_TYPE.PUBLISHED_FIELD:
						case PdbSettings.PDB_DB_TYPE.PUBLISHED_DESK:
							syncLocal.ConfigurePublishedDatabase(publisherID, masterConnection, publicKey, publishedRegions, selectedRegions,
								parentKey, subject, label, comment, scriptDB, eType);
							break;
						default:
							throw DebugHelp.NEW_EXCEPTION("Invalid database type!");
					}
				});

				// Winnow the requested regions to only include those
				// that are actually included in the requested publication.
				selectedRegions = selectedRegions.Where(r => publishedRegions.Contains(r)).ToArray();

				// Determine the total amount of data we will be retrieving.
				// Avoid retrieving regions that the user doesn't have permission to see.
				long totalBytes = 0;
				int publishBlockSize = 0;
				// Both byte meters below use totalBytes as their total: one counts bytes retrieved
				// and the other bytes applied.
				await Task.Run(() =>
					totalBytes = syncMaster.GetPublishedDataSize(publishInfo.PublishTime, selectedRegions, out publishBlockSize)
				);

				// Set up the progress meters
				TaskProgress retrieveDataProgress = taskProgress.CreateSubTask("Retrieve data from master");
				retrieveDataProgress.TotalOperations = totalBytes;
				retrieveDataProgress.CompletedOperations = 0;
				TaskProgress applyDataProgress = taskProgress.CreateSubTask("Apply data to local database");
				applyDataProgress.TotalOperations = totalBytes;
				applyDataProgress.CompletedOperations = 0;
				// Sized by the selected region count; the extra import of the fixed region at the
				// end is covered by forcing the counter to its total.
				TaskProgress getPackageProgress = taskProgress.CreateSubTask("Get latest package for each region", selectedRegions.Length);
				progressManager.Marshaller.Report(retrieveDataProgress);

				// Constraints stay off through import, package saving and the catch-up sync, and
				// are re-enabled only just before activation.
				syncLocal.EnableTableConstraints(false);

				// Queue for files awaiting import to local database
				Queue<ImportFileInfo> fileQueue = new Queue<ImportFileInfo>();
				// Written by the retrieval task and read by the import loop, both under the
				// fileQueue lock.
				Exception retrieveError = null;

				// Set on each enqueue and reset by the import loop when it finds the queue empty
				// under the lock, so it waits only while nothing is pending.
				using(ManualResetEvent fileReadyEvent = new ManualResetEvent(false))
				{
					// Enqueueing and Set happen under the same lock as the consumer's check and
					// Reset, so a signal cannot be lost between them.
					Action<ImportFileInfo> enqueueFile = fileInfo =>
					{
						lock(fileQueue)
						{
							fileQueue.Enqueue(fileInfo);
							fileReadyEvent.Set();
						}
					};

					Action<int> reportRetrieveProgress = count =>
					{
						if(bAbort)
							throw new TaskCanceledException();
						retrieveDataProgress.CompletedOperations += count;
						progressManager.Marshaller.Report(retrieveDataProgress);
					};

					Action<int> reportApplyProgress = count =>
					{
						if(bAbort)
							throw new TaskCanceledException();
						applyDataProgress.CompletedOperations += count;
						progressManager.Marshaller.Report(applyDataProgress);
					};

					// Region-filtered tables are fetched once per selected region, and every table
					// is fetched once more for the fixed region string. Three tables, one of them
					// filtered, with two regions make five retrievals. Files are queued in
					// TableSyncOrder, so imports follow that order.
					Task retrieveTask = Task.Run(() =>
					{
						ImportFileInfo retrieveFileInfo = null;
						try
						{
							foreach(PdbDataContext.TABLE_ID tableID in schema.TableSyncOrder)
							{
								if(schema.GetTableOps(tableID).TableAttr.IsFilteredByRegion)
								{
									foreach(string regionGUID in selectedRegions)
									{
										// The holder is reused when a retrieval returns no
										// signature, and a new one is made only after the previous
										// holder was queued, so queued entries are never
										// overwritten.
										if(retrieveFileInfo == null)
											retrieveFileInfo = new ImportFileInfo();

										retrieveFileInfo.TableID = tableID;
										retrieveFileInfo.RegionGUID = regionGUID;
										retrieveFileInfo.DataFilePath = SyncOperations.RetrieveImportFile(syncMaster,
											publishInfo.PublishTime, publishBlockSize, schema, tableID, regionGUID, out retrieveFileInfo.Signature,
											reportRetrieveProgress, progressManager, retrieveDataProgress);
										// Only a retrieval with a signature produces a file to
										// import; otherwise nothing is queued for that table and
										// region.
										if(retrieveFileInfo.Signature != null)
										{
											enqueueFile(retrieveFileInfo);
											retrieveFileInfo = null;
										}
									}
								}

								if(retrieveFileInfo == null)
									retrieveFileInfo = new ImportFileInfo();

								retrieveFileInfo.TableID = tableID;
								retrieveFileInfo.RegionGUID = "REGION_CRS_____";
								retrieveFileInfo.DataFilePath = SyncOperations.RetrieveImportFile(syncMaster,
									publishInfo.PublishTime, publishBlockSize, schema, tableID, "REGION_CRS_____", out retrieveFileInfo.Signature,
									reportRetrieveProgress, progressManager, retrieveDataProgress);
								if(retrieveFileInfo.Signature != null)
								{
									enqueueFile(retrieveFileInfo);
									retrieveFileInfo = null;
								}
							}

							// Signal the end of fileQueue
							enqueueFile(null);
						}
						catch(Exception ex)
						{
							// The error is stored rather than thrown; the end marker is never
							// queued, and the import loop throws once it sees this error.
							lock(fileQueue)
							{
								// Save the exception for propagation
								retrieveError = ex;
							}
						}
					});

					try
					{
						// Consumer loop: it waits up to 1000 ms per pass so a stored retrieval
						// error is noticed even without a signal, and it ends on the null marker.
						await Task.Run(() =>
						{
							while(true)
							{
								ImportFileInfo importFileInfo = null;
								fileReadyEvent.WaitOne(1000);
								lock(fileQueue)
								{
									// Checked before dequeuing, so files queued before a retrieval
									// failure are not imported.
									if(retrieveError != null)
										throw new Exception("Error occurred while retrieving data!", retrieveError);
									if(fileQueue.Any())
									{
										importFileInfo = fileQueue.Dequeue();
										if(importFileInfo == null)
											break;
									}
									else
										fileReadyEvent.Reset();
								}

								if(importFileInfo != null)
								{
									try
									{
										// Imports one table file with its signature, reporting
										// through reportApplyProgress and honoring the progress
										// manager's cancel token.
										syncLocal.ImportTableData(importFileInfo.TableID, importFileInfo.DataFilePath,
											importFileInfo.Signature, reportApplyProgress, progressManager.CancelToken);
									}
									catch(Exception ex)
									{
										// Cancellations are rethrown without logging; every other
										// failure is logged with its table and region first.
										if(!(ex is OperationCanceledException))
											log.ErrorFormat("GetPublishedDatabaseAsync failed on table {0}, region {1} with \"{2}\"", importFileInfo.TableID, importFileInfo.RegionGUID, ex.Message);
										throw;
									}
								}
							}
						});
					}
					catch
					{
						// Setting bAbort makes the retrieval task stop at its next progress
						// callback while the import error goes to the caller.
						bAbort = true;
						throw;
					}
				}	// using(fileReadyEvent)

				// Saves the latest package for each selected region, then the master packages
				// stored under the fixed region string.
				await Task.Run(() =>
				{
					// Save the latest package for each region
					foreach(string regionGUID in selectedRegions)
					{
						SyncOperations.ImportPublishedRegionPackages(syncMaster, publishInfo.PublishTime,
							publishBlockSize, regionGUID, syncLocal, progressManager, getPackageProgress);

						getPackageProgress.CompletedOperations++;
						progressManager.Marshaller.Report(getPackageProgress);
					}

					// Also import master packages separately
					SyncOperations.ImportPublishedRegionPackages(syncMaster, publishInfo.PublishTime,
						publishBlockSize, "REGION_CRS_____", syncLocal, progressManager, getPackageProgress);

					getPackageProgress.CompletedOperations = getPackageProgress.TotalOperations;
					progressManager.Marshaller.Report(getPackageProgress);
				});

				// When apply orders moved on after publishing, a pull-only sync catches up to
				// EndingApplyOrder. For example, Starting 100 and Ending 120 run it, while equal
				// values skip it. Passing EndingApplyOrder disables pushing inside
				// SynchronizeAsync.
				if(publishInfo.EndingApplyOrder > publishInfo.StartingApplyOrder)
				{
					// Apply packages that were published in the user's region after the database was published.
					// This is completed before creating the indexes because it could be a fair number of records.
					TaskProgress pullPermissiveSyncProgress = taskProgress.CreateSubTask("Perform permissive sync");
					await SynchronizeAsync(progressManager, pullPermissiveSyncProgress, syncLocal, syncMaster,
						null, null, publishInfo.EndingApplyOrder, true);
				}

				// Two steps: constraints are re-enabled first, then the new database is activated.
				TaskProgress activateProgress = taskProgress.CreateSubTask("Activate database", 2);
				progressManager.Marshaller.Report(activateProgress);

				syncLocal.EnableTableConstraints(true);
				activateProgress.CompletedOperations++;
				progressManager.Marshaller.Report(activateProgress);

				syncLocal.ActivateNewDatabase();
				activateProgress.CompletedOperations = activateProgress.TotalOperations;
				progressManager.Marshaller.Report(activateProgress);
			}
		}

		/// <summary>
		/// One unit of work passed from the retrieval task to the import loop; a null entry in the
		/// queue marks the end of retrieval.
		/// </summary>
		private class ImportFileInfo
		{
			public PdbDataContext.TABLE_ID TableID;
			public string RegionGUID;
			public string DataFilePath;
			public string Signature;
		}

		/// <summary>
		/// Looks for raldavo.exe beside this assembly, then one directory up. Returns "" when it
		/// is not found or has no version info.
		/// </summary>
		public static string FindMainAppVersion()
		{
			string assemblyPath = typeof(SyncTasks).Assembly.GetOriginalAssemblyPath();
			string rootDir = Path.GetDirectoryName(assemblyPath);
			string mainAppPath = Path.Combine(rootDir, "raldavo.exe");
			if(!File.Exists(mainAppPath))
			{
				// Falls back to the parent of the assembly's directory when the executable is not
				// beside the assembly.
				rootDir = Path.GetDirectoryName(rootDir);
				mainAppPath = Path.Combine(rootDir, "raldavo.exe");
			}
			if(File.Exists(mainAppPath))
			{
				FileVersionInfo mainVersionInfo = FileVersionInfo.GetVersionInfo(mainAppPath);
				return mainVersionInfo == null ? "" : mainVersionInfo.ProductVersion;
			}
			return "";
		}
	}
}
