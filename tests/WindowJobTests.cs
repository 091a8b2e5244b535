/*
 * Drives the example's main window on one shared background UI thread and checks what its package
 * and sync jobs leave in XML databases saved to a temporary folder for each test. Each test builds
 * databases with the Databases helpers, saves them with Save, runs a command through RunExample,
 * then reopens the files to check the result. RunExample posts window creation to the shared
 * thread and blocks until the window closes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CmnDatabaseExt;
using CmnGeneral;
using PdbSyncClientLib;
using PdbSyncCommon;
using PdbSyncExample;
using PdbSyncLib;
using Xunit;

namespace PdbSyncAPI.Tests
{
	public class WindowJobTests : IDisposable
	{
		/// <summary>
		/// A unique folder for each test instance, removed again in Dispose with everything in it.
		/// </summary>
		private readonly string m_Folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		/// <summary>
		/// Master packages with apply orders 1 and 2; the sync test gives the master both and the
		/// local database only m_M1.
		/// </summary>
		private readonly Package m_M1 = Databases.Package(1, "site 1"), m_M2 = Databases.Package(2, "site 2");

		public WindowJobTests()
		{
			Directory.CreateDirectory(m_Folder);
		}

		public void Dispose()
		{
			Directory.Delete(m_Folder, true);
		}

		private string Save(string name, PdbDatabase database)
		{
			// Path is set before Dispose, and the tests then reopen the file at that path, so one
			// database object can be saved twice under different names.
			database.Path = Path.Combine(m_Folder, name);
			database.Dispose();
			return database.Path;
		}

		/// <summary>
		/// One message loop serves every test: under Mono, posts to a window thread only reach the
		/// first one. It closes each status form once it is complete, as its user would.
		/// </summary>
		private static readonly Lazy<Control> WindowThread = new Lazy<Control>(() =>
		{
			// Lets the Lazy factory block until the invoker control exists on the new thread.
			TaskCompletionSource<Control> started = new TaskCompletionSource<Control>();
			Thread thread = new Thread(() =>
			{
				System.Windows.Forms.Timer closer = new System.Windows.Forms.Timer() { Interval = 100 };
				closer.Tick += (s, e) =>
				{
					// ToArray copies the open forms first, because closing a form changes
					// Application.OpenForms during the loop.
					foreach(StatusForm statusForm in Application.OpenForms.OfType<StatusForm>().Where(f => f.IsComplete).ToArray())
						statusForm.Close();
				};
				closer.Start();
				Control invoker = new Control();
				// Creating the handle here ties the invoker to this thread, so BeginInvoke from
				// test threads runs code on it.
				invoker.CreateControl();
				started.SetResult(invoker);
				// Runs a message loop without a form; IsBackground lets the test process exit
				// while it still runs.
				Application.Run();
			}) { IsBackground = true };
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			return started.Task.Result;
		});

		/// <summary>
		/// Runs the example's main window with the command until it closes.
		/// </summary>
		private static void RunExample(params string[] args)
		{
			TaskCompletionSource<MainWindow> closed = new TaskCompletionSource<MainWindow>();
			WindowThread.Value.BeginInvoke((Action)(() =>
			{
				MainWindow window = new MainWindow(args);
				window.FormClosed += (s, e) => closed.SetResult(window);
				window.Show();
			}));
			// Fails if the window stays open past 60 seconds, then requires exit code 0.
			Assert.True(closed.Task.Wait(TimeSpan.FromSeconds(60)));
			Assert.Equal(0, closed.Task.Result.ExitCode);
		}

		[Fact]
		public void PackageJobPackagesLocalChangesInAStatusForm()
		{
			PdbDatabase local = Databases.New();
			local.UnpackagedChanges.Add("insert site 7");
			string localPath = Save("local.xml", local);

			RunExample("package", localPath);

			Assert.Equal("insert site 7", PdbDatabase.Open(localPath).ActivePackages.Single().Data);
		}

		[Fact]
		public void SyncJobSynchronizesWithTheMasterOfTheLocalSettings()
		{
			string masterPath = Save("master.xml", Databases.New(m_M1, m_M2));
			PdbDatabase local = Databases.New(m_M1);
			local.Settings.Add(new Setting() { Name = "Master Connection", Value = masterPath });
			local.UnpackagedChanges.Add("insert site 7");
			string localPath = Save("local.xml", local);

			RunExample("sync", localPath);

			// The local database gains m_M2 after m_M1, and its unpackaged change reaches the
			// master as the master's only active package.
			Assert.Equal(new[] { m_M1.ID, m_M2.ID }, PdbDatabase.Open(localPath).MasterPackages.IDs());
			Assert.Equal("insert site 7", PdbDatabase.Open(masterPath).ActivePackages.Single().Data);
		}

		[Fact]
		public async Task GetMasterConnectionAsyncReadsTheLocalSetting()
		{
			PdbDatabase local = Databases.New();
			// The same object is saved first without the setting, which must give null below.
			string withoutPath = Save("without.xml", local);
			local.Settings.Add(new Setting() { Name = "Master Connection", Value = "master.xml" });
			string withPath = Save("with.xml", local);

			SyncConnectionSpec found = await SyncTasks.GetMasterConnectionAsync(new SqlConnectionString(withPath));

			Assert.Equal("master.xml", found.ToString());
			Assert.Null(await SyncTasks.GetMasterConnectionAsync(new SqlConnectionString(withoutPath)));
		}

		[Fact]
		public void FindMainAppVersionReadsTheMainApplicationBesideTheLibrary()
		{
			string mainAppPath = Path.Combine(Path.GetDirectoryName(typeof(SyncTasks).Assembly.GetOriginalAssemblyPath()), "raldavo.exe");
			// The expected result is an empty string while no raldavo.exe sits beside the library.
			Assert.Equal("", SyncTasks.FindMainAppVersion());

			File.Copy(typeof(MainWindow).Assembly.Location, mainAppPath);
			try
			{
				Assert.Equal(typeof(MainWindow).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>().InformationalVersion,
					SyncTasks.FindMainAppVersion());
			}
			finally
			{
				// Removed in finally so the file never outlives this test, even when the assertion
				// fails.
				File.Delete(mainAppPath);
			}
		}
	}
}
