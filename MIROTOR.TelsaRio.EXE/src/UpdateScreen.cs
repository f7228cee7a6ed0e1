/*
 * A progress dialog for the auto updater. Update can be called from any thread; it moves the bar
 * and collects each distinct command and path it is told of, and ShowUpdates lists them at the
 * end.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Windows.Forms;
using MIROTOR.Library.AutoUpdates;

namespace MIROTOR.TelsaRio.EXE
{
	/// <summary>
	/// Shows the progress of the auto update and, at the end, the updates it was told of.
	/// </summary>
	public class UpdateScreen : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelStatus;
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.ListBox listUpdates;

		/// <summary>
		/// Holds distinct "command relative-path" strings in the order they were first seen.
		/// </summary>
		private readonly ArrayList _updates = new ArrayList();

		public UpdateScreen()
		{
			InitializeComponent();
		}

		private void InitializeComponent()
		{
			this.labelStatus = new System.Windows.Forms.Label();
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.listUpdates = new System.Windows.Forms.ListBox();
			this.SuspendLayout();
			// 
			// labelStatus
			// 
			this.labelStatus.Location = new System.Drawing.Point(12, 12);
			this.labelStatus.Name = "labelStatus";
			this.labelStatus.Size = new System.Drawing.Size(376, 20);
			this.labelStatus.Text = "Checking for updates...";
			// 
			// progressBar
			// 
			this.progressBar.Location = new System.Drawing.Point(12, 36);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(376, 16);
			// 
			// listUpdates
			// 
			this.listUpdates.Location = new System.Drawing.Point(12, 60);
			this.listUpdates.Name = "listUpdates";
			this.listUpdates.Size = new System.Drawing.Size(376, 134);
			// 
			// UpdateScreen
			// 
			this.ClientSize = new System.Drawing.Size(400, 206);
			this.Controls.Add(this.listUpdates);
			this.Controls.Add(this.progressBar);
			this.Controls.Add(this.labelStatus);
			this.Font = new System.Drawing.Font("Arial", 8.25F);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UpdateScreen";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TelsaRio Auto Update";
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Called from the updater's thread; the work is done on the screen's own thread.
		/// </summary>
		public void Update(AutoUpdateEventArgs e)
		{
			// Invoke runs the same call on the UI thread and waits for it, so the controls are
			// only touched there.
			if (InvokeRequired)
			{
				Invoke((MethodInvoker) delegate { Update(e); });
				return;
			}
			this.labelStatus.Text = e.StatusMessage;
			if (e.InstructionCount > 0)
				this.progressBar.Value = Math.Min(100, e.InstructionsCompleted * 100 / e.InstructionCount);
			if (e.LastInstruction != null)
			{
				string update = e.LastInstruction.Command + " " + e.LastInstruction.File.RelativePath;
				if (!_updates.Contains(update))
					_updates.Add(update);
			}
		}

		/// <summary>
		/// Touches the controls without an InvokeRequired check, so it must be called on the UI
		/// thread.
		/// </summary>
		public void ShowUpdates()
		{
			this.labelStatus.Text = _updates.Count + " updates.";
			this.listUpdates.Items.Clear();
			this.listUpdates.Items.AddRange(_updates.ToArray());
		}
	}
}
