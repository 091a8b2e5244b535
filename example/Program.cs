// The example: does the host application's part (log4net to the console, a main window that
// implements IInvokeWindow) and runs the one job its command line names on that window's thread.
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using CmnDatabaseExt;
using CmnGeneral;
using log4net.Config;
using PdbDataModel;
using PdbLoginCommon;
using PdbSyncAPI;
using PdbSyncClientLib;
using PdbSyncCommon;
using PdbSyncLib;

namespace PdbSyncExample
{
	/// <summary>
	/// The window has no controls of its own. It serves as the owner and the IInvokeWindow passed
	/// to every SyncTasks and LoginManager call, and closing it ends Application.Run in Main.
	/// </summary>
	public class MainWindow : Form, IInvokeWindow
	{
		private const string USAGE = "Usage: master LOCAL [prompt] | package LOCAL | sync LOCAL [REMOTE] | " +
			"publish LOCAL MASTER PUBLISHTIME STARTORDER ENDORDER [REGION...] | version";
		private readonly string[] m_Args;

		/// <summary>
		/// The value is 0 when the job finished, 1 when it threw and 2 when the arguments matched
		/// no job; Main returns it after the window closes.
		/// </summary>
		public int ExitCode { get; private set; }

		public MainWindow(string[] args)
		{
			m_Args = args;
			Text = "PdbSyncAPI example";
			// The job starts on Shown, so the message loop is already running and the window's
			// handle exists when the job opens status forms owned by it. The window closes after
			// success and after failure.
			Shown += async (s, e) =>
			{
				try
				{
					Console.WriteLine(await RunJobAsync());
				}
				catch(Exception ex)
				{
					Console.WriteLine("{0}: {1}", ex.GetType().Name, ex.Message);
					ExitCode = 1;
				}
				Close();
			};
		}

		/// <summary>
		/// Invoke blocks until the action has run on the window's thread; a caller already on that
		/// thread runs the action directly.
		/// </summary>
		public void ExecWindowThread(Action action)
		{
			if(InvokeRequired)
				Invoke(action);
			else
				action();
		}

		private async Task<string> RunJobAsync()
		{
			string[] a = m_Args;
			SyncConnectionSpec master;
			// The first argument and the argument count choose the case. For example, "sync a.xml"
			// runs DoSynchronize, while "sync a.xml b.xml" synchronizes two local connections and
			// passes the second connection twice.
			switch(a.FirstOrDefault())
			{
				case "master" when a.Length >= 2:
					// Any third argument, not only "prompt", passes this window and true; with
					// exactly two arguments, a null window and false are passed.
					master = await SyncTasks.GetMasterConnectionAsync(new SqlConnectionString(a[1]), a.Length > 2 ? this : null, a.Length > 2);
					return master?.ToString() ?? "No master connection found.";
				case "package" when a.Length == 2:
					await SyncTasks.PackageLocalChangesAsync(this, new SqlConnectionString(a[1]));
					return "Done.";
				case "sync" when a.Length == 2:
					await SyncTasks.DoSynchronize(this, new SqlConnectionString(a[1]));
					return "Done.";
				case "sync" when a.Length == 3:
					return await RunInStatusFormAsync("Synchronization", async statusForm =>
					{
						using(IPdbSync syncLocal = await LoginManager.GetLocalSyncConnectionAsync(this, new SqlConnectionString(a[1])))
						using(IPdbSync syncRemote = await LoginManager.GetLocalSyncConnectionAsync(this, new SqlConnectionString(a[2])))
							await SyncTasks.SynchronizeAsync(statusForm, new TaskProgress("Synchronization", 0, null), syncLocal, syncRemote, syncRemote);
					});
				// The guard assigns master, so a blank MASTER makes TryParse fail and falls
				// through to the usage text. A time or order value that cannot be parsed throws,
				// and the Shown handler reports it with exit code 1.
				case "publish" when a.Length >= 6 && SyncConnectionSpec.TryParse(a[2], out master):
					PublishInfo publishInfo = new PublishInfo() { PublishTime = DateTime.Parse(a[3]),
						StartingApplyOrder = long.Parse(a[4]), EndingApplyOrder = long.Parse(a[5]) };
					return await RunInStatusFormAsync("Get Published Database", async statusForm =>
					{
						// The local connection is opened with the master connection's
						// ActiveClaims. Regions come from the seventh argument onward, or are null
						// when none are given.
						using(IPdbSyncRemotable syncMaster = await LoginManager.GetRemotableSyncConnectionAsync(this, master))
						using(IPdbSync syncLocal = await LoginManager.GetLocalSyncConnectionAsync(this, new SqlConnectionString(a[1]), syncMaster.ActiveClaims))
							await SyncTasks.GetPublishedDatabaseAsync(statusForm, new TaskProgress("Get published database", 0, null), syncLocal, syncMaster,
								publishInfo, master, a.Length > 6 ? a.Skip(6).ToArray() : null, PdbSettings.PDB_DB_TYPE.PUBLISHED_FIELD, new PdbSchema());
					});
				// Any arguments after "version" are ignored.
				case "version":
					return SyncTasks.FindMainAppVersion();
				default:
					ExitCode = 2;
					return USAGE;
			}
		}

		/// <summary>
		/// Runs the job in a status form that the user closes once it is complete; a failure is
		/// shown in the form and then thrown.
		/// </summary>
		private async Task<string> RunInStatusFormAsync(string title, Func<StatusForm, Task> job)
		{
			// The error is kept instead of thrown at once, so the form stays open for the user to
			// read it. It is thrown only after the user has closed the form and the form has been
			// disposed.
			Exception error = null;
			using(StatusForm statusForm = new StatusForm() { Text = title })
			{
				statusForm.Show(this);
				try
				{
					await job(statusForm);
					statusForm.ProgressMarshaller.Report(new OperationProgress(title + " complete.", 100, "Complete"));
				}
				catch(Exception ex)
				{
					error = ex;
					statusForm.ShowErrorState();
					statusForm.PrintLine(ex.Message);
				}
				statusForm.IsComplete = true;
				// The result is not returned until the user closes the form, even when the job
				// succeeded.
				await statusForm.WaitForUserClose();
			}
			if(error != null)
				throw error;
			return "Done.";
		}

		[STAThread]
		public static int Main(string[] args)
		{
			// This sends log4net output to the console.
			BasicConfigurator.Configure();
			MainWindow window = new MainWindow(args);
			Application.Run(window);
			return window.ExitCode;
		}
	}
}
