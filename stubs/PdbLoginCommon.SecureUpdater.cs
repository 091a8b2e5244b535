// Stand-in for the maker's secure updater (PdbLoginCommon.SecureUpdater): it only logs the
// updates it is told of.
using System.Threading.Tasks;
using log4net;

namespace PdbLoginCommon.SecureUpdater
{
	public class UpdateHandler
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(UpdateHandler));

		public static UpdateHandler Inst { get; } = new UpdateHandler();

		public Task NotifyOfAvailableUpdatesAsync(string[] updates)
		{
			log.InfoFormat("Updates available: {0}", string.Join(", ", updates));
			return Task.FromResult(0);
		}
	}
}
