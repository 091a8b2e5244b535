using System;
using System.Threading.Tasks;
using static CmnGeneral.TaskExtensions;
using PdbSyncLib;

namespace PdbSyncAPI {
    /// <summary>
    /// Where SyncOperations.ProcessPackages reads packages from.
    /// </summary>
    public interface ISyncSource {
        RetryOptions RetryOptions { get; set; }

        Task<PackageListInfo> GetPackageListInfoAsync(Guid? afterPackageID);
        Task<PackageInfo[]> GetPackageInfoAsync(Guid? afterPackageID);
        Task<string> ReadPackageSignatureAsync(Guid packageID);
        Task<byte[]> ReadPackageDataAsync(Guid packageID, int offset, int count);
    }

    /// <summary>
    /// Where SyncOperations.ProcessPackages writes packages to, one session at a time.
    /// </summary>
    public interface ISyncTarget {
        RetryOptions RetryOptions { get; set; }

        Task<long> StartSessionAsync();
        Task FinalizeSessionAsync(Int64 sessionID, IProgressManager progressManager, TaskProgress taskProgress, Int64 operationCount);
        Task<ExistingPackages> IdentifyPackagesAlreadyPresentAsync(PackageInfo[] candidatePackages);
        Task AddPackageDataAsync(Int64 sessionID, int applyOrder, byte[] data, int packagePosition, string signature);
        Task AddPackageReferenceAsync(Int64 sessionID, int applyOrder, Guid packageID, string signature);
    }

    /// <summary>
    /// The candidate packages that the target already holds: those to skip and those to apply
    /// from the target's own copy. Either list may be null.
    /// </summary>
    public class ExistingPackages {
        public Guid[] IgnoreList;
        public Guid[] ReferenceList;
    }
}
