/*
 * Supplies the application's main window and adds one line to its list for each command passed to
 * RunCommand.
 */
using System;
using System.Windows.Forms;

namespace MIROTOR.TelsaRio
{
	/// <summary>
	/// The host that TelsaRio.exe loads: its main window, which lists each command it is given.
	/// </summary>
	public class TelsaRioHost : System.Windows.Forms.Form
	{
		private System.Windows.Forms.ListBox listCommands;

		public TelsaRioHost()
		{
			this.listCommands = new System.Windows.Forms.ListBox();
			this.listCommands.Dock = System.Windows.Forms.DockStyle.Fill;
			this.listCommands.Name = "listCommands";
			this.ClientSize = new System.Drawing.Size(480, 320);
			this.Controls.Add(this.listCommands);
			this.Name = "TelsaRioHost";
			this.Text = "TelsaRio";
		}

		public static void InitializeApplication(ApplicationContext context, string[] args)
		{
			context.MainForm = new TelsaRioHost();
		}

		/// <summary>
		/// Casts MainForm, so InitializeApplication must have run on the same context first. "open"
		/// with args {"a","b"} adds "open a b", and null args add just the command.
		/// </summary>
		public static void RunCommand(ApplicationContext context, string cmd, string[] args)
		{
			TelsaRioHost host = (TelsaRioHost) context.MainForm;
			host.listCommands.Items.Add(args == null ? cmd : cmd + " " + string.Join(" ", args));
		}
	}
}
