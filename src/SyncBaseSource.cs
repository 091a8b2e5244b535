/*
 * Supplies package listings, signatures and data from a remote sync endpoint. Every remote call is
 * wrapped in PerformWithRetryAsync, and all calls share one RetryOptions built in the constructor.
 * Each method declares a local, lets the retried lambda assign it, then returns it. The
 * MasterPackages flag chooses between the master calls, which also pass MaxMasterApplyOrder, and
 * the active calls. Both kinds of call pass the configured regions.
 */
using System;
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

    public class SyncBaseSource : ISyncSource {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The remote endpoint and region filter are fixed at construction and reused by every call
        /// below.
        /// </summary>
        protected IPdbSyncRemotable m_Sync = null;
        protected string[] m_Regions = null;

        public RetryOptions RetryOptions { get; set; }
        public bool MasterPackages { get; private set; }
        public long MaxMasterApplyOrder { get; private set; }

        #region ctor

        public SyncBaseSource(IPdbSyncRemotable sync, string[] regions,
                                                    bool bMasterPackages, long maxMasterApplyOrder,
                                                     IProgressManager progressManager,
                                                     TaskProgress taskProgress) {
            m_Sync = sync;
            m_Regions = regions;

            // Retry delays range from zero to one hour with exponential backoff enabled. The
            // progress manager's cancel token is handed to the retry loop.
            RetryOptions = new RetryOptions() {
                MinimumDelay = new TimeSpan(0, 0, 0),
                MaximumDelay = new TimeSpan(1, 0, 0),
                MaximumTries = 0,
                ExponentialBackoff = true,
                TriesBeforeBackoff = 1,
                ReportError = (info) => {
                    // Every failure is logged, but only once three or more errors occur in a row
                    // is the message added to the task progress and reported, so one or two
                    // transient failures stay out of the progress report.
                    log.SqlException(info.Error);

                    if (info.ConsecutiveErrors >= 3) {
                        taskProgress.AddMessage(info.Message);
                        progressManager.Marshaller.Report(taskProgress);
                    }
                },
                CancellationToken = progressManager.CancelToken
            };

            this.MasterPackages = bMasterPackages;
            this.MaxMasterApplyOrder = maxMasterApplyOrder;
        }

        #endregion

        #region source implementation

        public async Task<PackageListInfo> GetPackageListInfoAsync(Guid? afterPackageID) {
            PackageListInfo info = null;

            await TaskExtensions.PerformWithRetryAsync(async () => {
                if (MasterPackages) {
                    // Master mode reads afterPackageID.Value, so it needs a non-null ID, while the
                    // active branch passes the nullable through unchanged.
                    info = await m_Sync.GetMasterPackageListInfo3Async(afterPackageID.Value, m_Regions, MaxMasterApplyOrder);
                }
                else {
                    info = await m_Sync.GetActivePackageListInfo2Async(afterPackageID, m_Regions);
                }
            },
            RetryOptions);

            return info;
        }

        public async Task<PackageInfo[]> GetPackageInfoAsync(Guid? afterPackageID) {
            PackageInfo[] packages = null;

            await TaskExtensions.PerformWithRetryAsync(async () => {
                if (MasterPackages) {
                    // The master/active split and the non-null requirement on afterPackageID match
                    // GetPackageListInfoAsync.
                    packages = await m_Sync.GetMasterPackageInfo3Async(afterPackageID.Value, m_Regions, MaxMasterApplyOrder);
                }
                else {
                    packages = await m_Sync.GetActivePackageInfo2Async(afterPackageID, m_Regions);
                }
            },
            RetryOptions);

            return packages;
        }

        public async Task<string> ReadPackageSignatureAsync(Guid packageID) {
            string signature = null;

            await TaskExtensions.PerformWithRetryAsync(async () => {
                signature = await m_Sync.ReadPackageSignature2Async(packageID);
            },
            RetryOptions);

            return signature;
        }

        /// <summary>
        /// Fetches one slice of the package, count bytes starting at offset.
        /// </summary>
        public async Task<byte[]> ReadPackageDataAsync(Guid packageID, int offset, int count) {
            byte[] data = null;

            await TaskExtensions.PerformWithRetryAsync(async () => {
                data = await m_Sync.ReadPackageData2Async(packageID, offset, count);

            },
            RetryOptions);

            return data;
        }

        #endregion
    }
}
