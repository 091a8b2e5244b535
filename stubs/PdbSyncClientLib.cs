// Stand-in for the maker's PdbSyncClientLib library (the sync client's Windows Forms dialogs),
// written from this project's calls: a status window and a master selection dialog.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdbSyncCommon;
using PdbSyncLib;

namespace PdbSyncClientLib
{
	public class OperationProgress
	{
		public string Message { get; }
		public int? Percent { get; }
		public string Status { get; }

		public OperationProgress(string message, int? percent, string status = null)
		{
			Message = message;
			Percent = percent;
			Status = status;
		}
	}

	/// <summary>
	/// Shows the progress of a job: a status line, a progress bar and the lines printed and the
	/// messages of the reported tasks. Cancel cancels CancelToken while the job runs; Close closes
	/// the window once the job is complete. Reports arrive on the thread that created the form.
	/// </summary>
	public class StatusForm : Form, IProgressManager
	{
		private readonly Label m_Status = new Label() { Dock = DockStyle.Top };
		private readonly ProgressBar m_Progress = new ProgressBar() { Dock = DockStyle.Top };
		private readonly TextBox m_Lines = new TextBox() { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
		private readonly Button m_Cancel = new Button() { Text = "Cancel" };
		private readonly Button m_Close = new Button() { Text = "Close", Enabled = false };
		private readonly CancellationTokenSource m_CancelSource = new CancellationTokenSource();
		private readonly TaskCompletionSource<bool> m_Closed = new TaskCompletionSource<bool>();
		private readonly Dictionary<TaskProgress, int> m_MessagesShown = new Dictionary<TaskProgress, int>();
		private bool m_bComplete;

		public IProgress<OperationProgress> ProgressMarshaller { get; }
		public IProgress<TaskProgress> Marshaller { get; }

		public CancellationToken CancelToken
		{
			get { return m_CancelSource.Token; }
		}

		public StatusForm()
		{
			Size = new Size(560, 360);
			Controls.AddRange(new Control[] { m_Lines, m_Progress, m_Status, SelectMasterForm.ButtonPanel(m_Close, m_Cancel) });
			m_Cancel.Click += (s, e) => m_CancelSource.Cancel();
			m_Close.Click += (s, e) => Close();
			FormClosed += (s, e) => m_Closed.TrySetResult(true);
			ProgressMarshaller = new Progress<OperationProgress>(ShowOperation);
			Marshaller = new Progress<TaskProgress>(ShowTask);
		}

		public bool IsComplete
		{
			get { return m_bComplete; }
			set
			{
				m_bComplete = value;
				m_Close.Enabled = value;
				m_Cancel.Enabled = !value;
			}
		}

		public void PrintLine(string line)
		{
			m_Lines.AppendText(line + Environment.NewLine);
		}

		public void ShowErrorState()
		{
			m_Status.ForeColor = Color.Red;
			m_Status.Text = "Error";
		}

		public Task WaitForUserClose()
		{
			return m_Closed.Task;
		}

		private void ShowProgress(long completed, long total)
		{
			m_Progress.Value = total > 0 ? (int)Math.Min(100, 100 * completed / total) : 0;
		}

		private void ShowOperation(OperationProgress progress)
		{
			PrintLine(progress.Message);
			if(progress.Percent.HasValue)
				ShowProgress(progress.Percent.Value, 100);
			if(progress.Status != null)
				m_Status.Text = progress.Status;
		}

		/// <summary>
		/// Shows the task's progress, and the messages of the task and its parents not shown yet.
		/// </summary>
		private void ShowTask(TaskProgress progress)
		{
			m_Status.Text = string.Format("{0}: {1} of {2}", progress.Name, progress.CompletedOperations, progress.TotalOperations);
			ShowProgress(progress.CompletedOperations, progress.TotalOperations);
			for(TaskProgress task = progress; task != null; task = task.Parent)
			{
				int shown;
				m_MessagesShown.TryGetValue(task, out shown);
				string[] messages = task.Messages;
				foreach(string message in messages.Skip(shown))
					PrintLine(message);
				m_MessagesShown[task] = messages.Length;
			}
		}
	}

	/// <summary>
	/// Asks for the master connection: a text box, OK and Cancel.
	/// </summary>
	public class SelectMasterForm : Form
	{
		private readonly TextBox m_Connection = new TextBox() { Dock = DockStyle.Top };

		public SelectMasterForm()
		{
			Text = "Select Master Database";
			Size = new Size(420, 130);
			Button ok = new Button() { Text = "OK", DialogResult = DialogResult.OK };
			Button cancel = new Button() { Text = "Cancel", DialogResult = DialogResult.Cancel };
			AcceptButton = ok;
			CancelButton = cancel;
			Controls.AddRange(new Control[] { m_Connection, new Label() { Text = "Master connection:", Dock = DockStyle.Top }, ButtonPanel(cancel, ok) });
		}

		public SyncConnectionSpec MasterConnection
		{
			get
			{
				SyncConnectionSpec connection;
				SyncConnectionSpec.TryParse(m_Connection.Text, out connection);
				return connection;
			}
			set { m_Connection.Text = value?.ToString(); }
		}

		internal static Control ButtonPanel(params Button[] buttons)
		{
			FlowLayoutPanel panel = new FlowLayoutPanel() { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, AutoSize = true };
			panel.Controls.AddRange(buttons);
			return panel;
		}
	}
}
