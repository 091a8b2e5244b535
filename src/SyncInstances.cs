using System.Linq;
using PdbDataModel;
using PdbSyncLib;

namespace PdbSyncAPI
{
    /// <summary>
    /// We need a few instances of the base class
    /// </summary>
	public class SyncMasterPackageSource : SyncBaseSource
    {
        #region Constructor

        /// <summary>
        /// Construct a synchronization from a database
        /// </summary>
        public SyncMasterPackageSource(IPdbSyncRemotable sync, string[] regions, IProgressManager progressManager, TaskProgress taskProgress, long maxMasterApplyOrder = 0) 
            : base(sync, 
                    regions, 
                    true, // export master data 
                    maxMasterApplyOrder, // syncronize up to here
                    progressManager, 
                    taskProgress)
        {
        }

        #endregion
    }

    /// <summary>
    /// This always passes 0 as the apply-order limit, so it cannot bound the export the way the
    /// master source can.
    /// </summary>
    public class SyncActivePackageSource : SyncBaseSource
    {
        #region Constructor

        /// <summary>
        /// Construct a synchronization from a database
        /// </summary>
        public SyncActivePackageSource(IPdbSyncRemotable sync, string[] regions, IProgressManager progressManager, TaskProgress taskProgress) 
            : base(sync, 
                    regions, 
                    false, // don't export master data
                    0, // master update id is irrelevant 
                    progressManager, 
                    taskProgress)
        {
        }

        #endregion
    }

    /// <summary>
    /// The master targets pass false as the first base flag, and the active targets pass true.
    /// </summary>
    public class SyncLocalDatabaseMasterPackageTarget : SyncBaseTarget
    {
        #region Constructor

        public SyncLocalDatabaseMasterPackageTarget(IPdbSync sync, IProgressManager progressManager, TaskProgress taskProgress) 
            : base(sync, 
                  false, // sync master packages 
                  true, // no local lookups (import differential master data)
                  true,  // update local masters
                  progressManager, 
                  taskProgress)
        {
        }

        #endregion
    }

    /// <summary>
    /// This differs from the local master target only in the first flag, so the two import paths
    /// share their lookup and update settings.
    /// </summary>
    public class SyncLocalDatabaseActivePackageTarget : SyncBaseTarget
    {
        #region Constructor

        public SyncLocalDatabaseActivePackageTarget(IPdbSync sync, IProgressManager progressManager, TaskProgress taskProgress) 
            : base(sync, 
                  true, // sync active packages 
                  true, // local lookups
                  true, // update local masters
                  progressManager, 
                  taskProgress)
        {
        }

        #endregion
    }

    /// <summary>
    /// This passes the same flag values as the local master target, so the two differ only in which
    /// IPdbSync is supplied.
    /// </summary>
    public class SyncRemoteDatabaseMasterPackageTarget : SyncBaseTarget
    {
        #region Constructor

        public SyncRemoteDatabaseMasterPackageTarget(IPdbSync sync, IProgressManager progressManager, TaskProgress taskProgress) 
            : base(sync, 
                  false, // sync master packages 
                  true, // no local lookups (import differential master data)
                  true,  // update remote masters
                  progressManager, 
                  taskProgress)
        {
        }

        #endregion
    }

    /// <summary>
    /// Unlike the other targets, this one needs an IPdbSyncRemotable, and it is the only target
    /// that passes false for both the second and third base flags.
    /// </summary>
    public class SyncRemoteDatabaseActivePackageTarget : SyncBaseTarget
    {
        #region Constructor

        /// <summary>
        /// Of the six endpoints, only this pairing passes false, false for those flags. Check
        /// SyncBaseTarget before switching it to the local active settings.
        /// </summary>
        public SyncRemoteDatabaseActivePackageTarget(IPdbSyncRemotable sync, IProgressManager progressManager, TaskProgress taskProgress) 
            : base(sync, 
                  true, // sync active packages 
                  false, // local lookups
                  false, // no master update
                  progressManager, 
                  taskProgress)
        {
        }

        #endregion
    }
}
