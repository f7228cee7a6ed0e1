using System;
using System.Windows.Forms;
using MIROTOR.TelsaRio.EXE.Win32;

namespace MIROTOR.TelsaRio.EXE
{
	/// <summary>
	/// Run by a second instance: hands its command to the running instance over the copy-data
	/// channel, then closes.
	/// </summary>
	public class CopyDataForm : System.Windows.Forms.Form
	{
		private readonly string _channel;
		private readonly string _cmd;
		private readonly string[] _args;

		public CopyDataForm(string channel, string cmd, string[] args)
		{
			_channel = channel;
			_cmd = cmd;
			_args = args;
			this.Text = "TelsaRio";
			this.ShowInTaskbar = false;
			this.WindowState = FormWindowState.Minimized;
		}

		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			CopyData.Send(this.Handle, _channel, new object[] { _cmd, _args });
			Close();
		}
	}
}
