/*
 * Shows a small top-most window that reads an instruction file line by line on a worker thread and
 * carries out each command: a timed wait, a copy, a delete, starting a program, or running a
 * program and waiting for it. The progress bar advances once per line. Main picks the file path
 * and OnLoad starts the worker, which posts every control change back to the form's thread through
 * Invoke. Closing the window asks before aborting the worker, and when the worker ends for any
 * reason it clears the thread field and closes the form.
 */
using System;
using System.IO;
using System.Drawing;
using System.Collections;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Diagnostics;

namespace AutoUpdater
{
	public partial class UpdatedForm : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ProgressBar progressBar;
		private System.Windows.Forms.Label labelMessage;
		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.Container components = null;

		/// <summary>
		/// Path of the instruction file, set only by the public constructor.
		/// </summary>
		private string _batchfile = null;
		/// <summary>
		/// Set while the worker runs; OnClosing asks the user to confirm only when it is non-null.
		/// </summary>
		private Thread _thread = null;

		protected UpdatedForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

			// bottom right
			int x = Screen.PrimaryScreen.WorkingArea.Right - this.Width;
			// StartPosition is Manual, so this bottom-right location is kept, and it uses the size
			// InitializeComponent already set.
			int y = Screen.PrimaryScreen.WorkingArea.Bottom - this.Height;
			this.Location = new Point(x, y);
		}

		public UpdatedForm(string batchfile)
			: this()
		{
			_batchfile = batchfile;
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if(components != null)
				components.Dispose();
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(UpdatedForm));
			this.progressBar = new System.Windows.Forms.ProgressBar();
			this.labelMessage = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// progressBar
			// 
			this.progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.progressBar.Location = new System.Drawing.Point(16, 48);
			this.progressBar.Name = "progressBar";
			this.progressBar.Size = new System.Drawing.Size(272, 16);
			this.progressBar.TabIndex = 0;
			// 
			// labelMessage
			// 
			this.labelMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.labelMessage.Location = new System.Drawing.Point(16, 16);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(272, 31);
			this.labelMessage.TabIndex = 1;
			this.labelMessage.Text = "Initializing...";
			// 
			// UpdatedForm
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(306, 80);
			this.Controls.Add(this.labelMessage);
			this.Controls.Add(this.progressBar);
			this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "UpdatedForm";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
			this.Text = "Applying Updates...";
			this.TopMost = true;
			this.ResumeLayout(false);

		}
		#endregion

		[STAThread]
		static void Main(string[] args)
		{
			string batchfile = null;
			// With no arguments the file sits next to the executable; otherwise only the first
			// argument is used.
			if (args.Length == 0)
			{
				// work out where we are
				batchfile = System.IO.Path.Combine(Application.StartupPath, "~AutoUpdateInstaller.bat");
			}
			else if (args.Length > 0)
			{
				batchfile = args[0];
			}

			if (batchfile == null)
			{
				MessageBox.Show("The Auto Update Installer is missing its instruction file.", "MIROTOR Auto Update Installer", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			else
			{
				Application.Run(new UpdatedForm(batchfile));
			}
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);

			// Starting after base.OnLoad means the form's handle exists, which the worker's Invoke
			// calls need.
			ThreadStart ts = new ThreadStart(UpdateThread);
			_thread = new Thread(ts);
			_thread.Start();
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			try
			{
				// The worker clears this field before closing the form itself, so a close that
				// comes from the worker skips the prompt.
				if (_thread != null)
				{
					if (MessageBox.Show(this, "Are you sure you want to abort this update process?",
						"Are You Sure", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
					{
						e.Cancel = true;
					}
					else if(_thread.IsAlive)
					{
						_thread.Abort();
						_thread = null;
					}
				}
			}
			catch
			{
			}
			// The empty catch ensures a failing prompt or abort never stops the close from going
			// ahead.
			base.OnClosing(e);
		}

		private void UpdateThread()
		{
			try
			{
				try
				{
					// to make sure the batch file exists by this stage
					for (int i = 0; i < 6; i++)
					{
						if (File.Exists(_batchfile)) { break; }
						Thread.Sleep(500);
					}

					if (!File.Exists(_batchfile))
					{
						MessageBox.Show("The Auto Update Installer is missing its instruction file '" + _batchfile + "'.", 
							"MIROTOR Auto Update Installer", MessageBoxButtons.OK, MessageBoxIcon.Stop);
						return;
					}

					string[] lines = ReadLines();
					// ReadLines returns null if the file disappeared after the check.
					if (lines == null) return;

					// do the copies and whatnot; the controls belong to the form's thread
					Invoke((MethodInvoker)delegate
					{
						this.progressBar.Step = 1;
						this.progressBar.Minimum = 0;
						// One step per line, skipped lines included, so 10 lines take exactly 10
						// steps to fill the bar.
						this.progressBar.Maximum = lines.Length;

						this.labelMessage.Text = "Batch file read.";
					});

					for (int i = 0; i < lines.Length; i++)
					{
						try
						{
							if (lines[i].Length == 0) { continue; }
							if (lines[i][0] == '#') { continue; }
							if (lines[i][0] == '@') { continue; }// This removes the problem where the batch file was echoed

							// The command is the text before the first space, lowercased, so `Copy
							// "a" "b"` gives "copy"; a line with no space is used whole.
							int first = lines[i].IndexOf(' ');
							string op;
							if (first < 0) op = lines[i].Trim().ToLower();
							else op = lines[i].Substring(0, first).Trim().ToLower();

							switch (op)
							{
								// Nothing is run here; the label gains one dot four times, 500 ms
								// apart, for about 2 seconds.
								case "sleep.exe":
									string text = "Waiting for process ";
									for (int ii = 0; ii <= 3; ii++)
									{
										text += ".";
										Message(text);
										Thread.Sleep(500);
									}
									break;
								case "copy":
									{
										// copy "%StartPath%AU\Updates\NLUpdate.exee" "%StartPath%NLUpdate.exee"
										Match m = Regex.Match(lines[i], @"copy\s+""(?<source>[^""]*)""\s+""(?<target>[^""]*)""", RegexOptions.IgnoreCase);
										// Lines without two quoted paths do nothing; an existing
										// target is overwritten.
										if (m.Success)
										{
											string source = m.Groups["source"].Value;
											string target = m.Groups["target"].Value;

											// copy the source to the target
											Message("Copying {0}", target);
											File.Copy(source, target, true);
										}
										break;
									}
								case "del":
									{
										// del "%StartPath%AU\Updates\*.exee"
										Match m = Regex.Match(lines[i], @"del\s+""(?<source>[^""]*)""", RegexOptions.IgnoreCase);
										if (m.Success)
										{
											string source = m.Groups["source"].Value;

											Message("Deleting {0}", source);
											// File.Delete takes no wildcards, so a pattern is matched in its folder
											if (source.IndexOfAny(new char[] { '*', '?' }) < 0)
												File.Delete(source);
											else foreach (string file in Directory.GetFiles(Path.GetDirectoryName(source), Path.GetFileName(source)))
												File.Delete(file);
										}
										break;
									}
								case "echo":
								case "rem":
									Message(string.Empty);
									break;
								case "start":
									// Substring(6) drops "start" and the following space, so
									// `start "C:\app.exe"` gives C:\app.exe; a line shorter than
									// six characters throws and ends the run through the outer
									// handler.
									string program = lines[i].Substring(6).Trim('"');
									Message("Starting Process {0}", program);
									Process.Start(program);
									break;
								default:
									// Run the program and wait for it to finish
									Message(lines[i]);
									// "<program>" args or program args: the program alone is the file name
									Match run = Regex.Match(lines[i], @"^\s*(""(?<program>[^""]*)""|(?<program>\S+))\s*(?<args>.*)$");
									// For `"C:\My Tools\x.exe" -q` the program is C:\My
									// Tools\x.exe and the args are -q; an unquoted first word is
									// the program.
									Process p = Process.Start(run.Groups["program"].Value, run.Groups["args"].Value);
									if (p != null) p.WaitForExit();
									break;
							}
						}
						finally
						{
							// This runs after skipped lines and failed commands too, so the bar
							// always moves one step per line.
							Invoke((MethodInvoker)this.progressBar.PerformStep);
						}				
					}
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					// Any failure stops the remaining lines; after the message the finally block
					// closes the form.
					System.Windows.Forms.MessageBox.Show(this, ex.Message, "Failed to Update",
						MessageBoxButtons.OK, MessageBoxIcon.Warning);
				}
			}
			finally
			{
				// Cleared before closing so OnClosing does not ask for confirmation.
				_thread = null;
				if (InvokeRequired)
					Invoke((MethodInvoker)Close);
				else
					Close();
			}
		}
		private void Message(string format, params object[] args)
		{
			Message(string.Format(format, args));
		}

		private void Message(string message)
		{
			// Invoke blocks the worker until the label is set on the form's thread.
			Invoke((MethodInvoker)delegate { this.labelMessage.Text = message; });
		}

		private string[] ReadLines()
		{
			if (!File.Exists(_batchfile)) return null;
			TextReader tr = File.OpenText(_batchfile);
			
			ArrayList lines = new ArrayList();
			string line;
			while ((line = tr.ReadLine()) != null)
				lines.Add(line);
			tr.Close();
			// Every line is returned, blank ones included, so progress counts match the file.
			return lines.ToArray(typeof(string)) as string[];
		}
	}
}
