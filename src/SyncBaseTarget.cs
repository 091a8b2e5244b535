/*
 * Acts as the receiving side of a package sync. It opens a session on the remote endpoint, decides
 * which candidate packages are already present, adds package data or apply-command references to
 * the session, and finalizes it. Every remote call goes through PerformWithRetryAsync with one
 * RetryOptions built in the constructor. The session ID from StartSessionAsync is what the add and
 * finalize calls take. The constructor flags choose master or active lookups, whether active
 * matches are referenced or ignored, and whether finalizing rolls back.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using log4net;
using static CmnGeneral.TaskExtensions;
using TaskExtensions = CmnGeneral.TaskExtensions;
using CmnDatabaseExt;
using PdbSyncLib;
using PdbDataModel;

namespace PdbSyncAPI {
    using static SyncOperations;

    public abstract class SyncBaseTarget : ISyncTarget {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private IPdbSyncRemotable m_SyncRemote = null;

        public RetryOptions RetryOptions { get; set; }
        public bool CheckMasterPackages { get; private set; }
        public bool RollBackActivePackages { get; private set; }
        public bool ReferenceActivePackages { get; private set; }

        #region ctor

        public SyncBaseTarget(IPdbSyncRemotable syncRemote,
                                                  bool bCheckMasterPackages,
                                                  bool bRollBackActivePackages,
                                                  bool bReferenceActivePackages,
                                                  IProgressManager progressManager,
                                                  TaskProgress taskProgress) {
            // Finalizing with rollback calls a method that only IPdbSync offers, so the
            // constructor rejects other endpoints up front instead of letting the cast in
            // FinalizeSessionAsync fail later.
            if (bRollBackActivePackages && !(syncRemote is IPdbSync)) {
                throw new ArgumentException("A local database connection is required to roll back active packages!");
            }

            m_SyncRemote = syncRemote;

            // Same retry policy as the source: delays from zero to one hour with exponential
            // backoff, and the cancel token comes from the progress manager. Errors are logged
            // each time but surfaced in the progress report only from the third consecutive one.
            RetryOptions = new RetryOptions() {
                MinimumDelay = new TimeSpan(0, 0, 0),
                MaximumDelay = new TimeSpan(1, 0, 0),
                MaximumTries = 0,
                ExponentialBackoff = true,
                TriesBeforeBackoff = 1,
                ReportError = (info) => {
                    log.SqlException(info.Error);

                    if (info.ConsecutiveErrors >= 3) {
                        taskProgress.AddMessage(info.Message);
                        progressManager.Marshaller.Report(taskProgress);
                    }
                },
                CancellationToken = progressManager.CancelToken
            };

            this.CheckMasterPackages = bCheckMasterPackages;
            this.RollBackActivePackages = bRollBackActivePackages;
            this.ReferenceActivePackages = bReferenceActivePackages;
        }

        #endregion

        #region target implementation

        public async Task<long> StartSessionAsync() {
            // Stays -1 unless the retried remote call completes and assigns the session ID.
            Int64 sessionID = -1;

            await TaskExtensions.PerformWithRetryAsync(async () => {
                sessionID = await m_SyncRemote.StartSession2Async();
            },
            RetryOptions);

            return sessionID;
        }

        public async Task FinalizeSessionAsync(Int64 sessionID, IProgressManager progressManager, TaskProgress taskProgress, Int64 operationCount) {
            Int64 taskID = -1;


            // Rollback uses the IPdbSync-only call; the constructor check guarantees this cast
            // succeeds.
            if (RollBackActivePackages) {
                await TaskExtensions.PerformWithRetryAsync(async () => {
                    taskID = await ((IPdbSync)m_SyncRemote).FinalizeSessionWithRollbackAsync(sessionID);
                },
                RetryOptions);
            }
            else {
                await TaskExtensions.PerformWithRetryAsync(async () => {
                    taskID = await m_SyncRemote.FinalizeSession2Async(sessionID);
                },
                RetryOptions);
            }

            // The task ID from whichever finalize call ran is passed on together with the progress
            // objects and operation count.
            await _CompleteTaskAsync(m_SyncRemote, taskID, progressManager, taskProgress, operationCount);
        }

        public async Task<ExistingPackages> IdentifyPackagesAlreadyPresentAsync(PackageInfo[] candidatePackages) {
            PackageInfoSet infoSet = new PackageInfoSet();
            // Only IDs go to the remote lookup; lengths are compared locally below.
            Guid[] packageIDs = candidatePackages.Select(p => p.ID).ToArray();

            await TaskExtensions.PerformWithRetryAsync(async () => {
                infoSet = await m_SyncRemote.FindExistingPackagesAsync(packageIDs, CheckMasterPackages);
            }, RetryOptions);

            ExistingPackages e = new ExistingPackages();

            // A candidate counts as present only when both ID and Length match. For candidates
            // A(10) and B(20) against master entries A(10) and B(15), IgnoreList becomes {A} and B
            // is on no list.
            if (infoSet.MasterPackages != null) {
                e.IgnoreList = (from cp in candidatePackages
                                where infoSet.MasterPackages.Any(mp => cp.ID == mp.ID && cp.Length == mp.Length)
                                select cp.ID).ToArray();
            }

            // When ReferenceActivePackages is set, matching active packages go to ReferenceList.
            // Otherwise they are merged into IgnoreList, where Union also drops IDs already
            // ignored as master matches. Each list stays null when the lookup returned no set for
            // it.
            if (infoSet.ActivePackages != null) {
                if (ReferenceActivePackages) {
                    e.ReferenceList = (from cp in candidatePackages
                                       where infoSet.ActivePackages.Any(ap => cp.ID == ap.ID && cp.Length == ap.Length)
                                       select cp.ID).ToArray();
                }
                else {
                    Guid[] activeIDs = (from cp in candidatePackages
                                        where infoSet.ActivePackages.Any(ap => cp.ID == ap.ID && cp.Length == ap.Length)
                                        select cp.ID).ToArray();
                    if (e.IgnoreList == null) {
                        e.IgnoreList = activeIDs;
                    }
                    else {
                        e.IgnoreList = e.IgnoreList.Union(activeIDs).ToArray();
                    }
                }
            }

            return e;
        }

        /// <summary>
        /// Sends one chunk of package bytes at packagePosition; the signature is passed through
        /// unchanged.
        /// </summary>
        public async Task AddPackageDataAsync(Int64 sessionID, int applyOrder, byte[] data, int packagePosition, string signature) {
            await TaskExtensions.PerformWithRetryAsync(async () => {
                await m_SyncRemote.AddSessionData2Async(sessionID,
                                                                        applyOrder,
                                                                        data,
                                                                        packagePosition,
                                                                        signature);
            },
            RetryOptions);
        }

        public async Task AddPackageReferenceAsync(Int64 sessionID, int applyOrder, Guid packageID, string signature) {
            PdbDataContext.APPLY_CMD cmd;

            // The command kind follows CheckMasterPackages, the same flag that chose master
            // lookups in IdentifyPackagesAlreadyPresentAsync.
            if (CheckMasterPackages)
                cmd = PdbDataContext.APPLY_CMD.APPLY_MASTER;
            else
                cmd = PdbDataContext.APPLY_CMD.APPLY_ACTIVE;

            await TaskExtensions.PerformWithRetryAsync(async () => {
                // A reference carries no bytes: data is null and position is 0. The signature slot
                // holds the apply command built from the kind, package ID and signature.
                await m_SyncRemote.AddSessionData2Async(sessionID,
                                                        applyOrder,
                                                        null,
                                                        0,
                                                        PdbDataContext.MakeApplyCommand(cmd, packageID, signature));
            },
            RetryOptions);
        }

        #endregion
    }
}
