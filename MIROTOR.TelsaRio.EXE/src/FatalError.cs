/*
 * A dialog that shows the full text of an exception in a read-only, scrollable box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MIROTOR.TelsaRio.EXE
{
	/// <summary>
	/// Shows the exception that stopped the start: its type, message and stack.
	/// </summary>
	public class FatalError : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.TextBox textDetails;
		private System.Windows.Forms.Button btnClose;

		public FatalError(Exception exception)
		{
			InitializeComponent();
			// A multiline TextBox only breaks lines on CRLF. The first Replace turns every LF into
			// CRLF, and the second undoes the doubling of pairs that were already CRLF: "a\r\nb"
			// becomes "a\r\r\nb" and then "a\r\nb" again.
			this.textDetails.Text = exception.ToString().Replace("\n", "\r\n").Replace("\r\r\n", "\r\n");
		}

		private void InitializeComponent()
		{
			this.labelMessage = new System.Windows.Forms.Label();
			this.textDetails = new System.Windows.Forms.TextBox();
			this.btnClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// labelMessage
			// 
			this.labelMessage.Location = new System.Drawing.Point(12, 12);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(456, 20);
			this.labelMessage.Text = "TelsaRio could not start because of the following error:";
			// 
			// textDetails
			// 
			this.textDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textDetails.Location = new System.Drawing.Point(12, 36);
			this.textDetails.Multiline = true;
			this.textDetails.Name = "textDetails";
			this.textDetails.ReadOnly = true;
			this.textDetails.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.textDetails.Size = new System.Drawing.Size(456, 188);
			this.textDetails.TabIndex = 1;
			this.textDetails.WordWrap = false;
			// 
			// btnClose
			// 
			this.btnClose.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnClose.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnClose.Location = new System.Drawing.Point(393, 232);
			this.btnClose.Name = "btnClose";
			this.btnClose.TabIndex = 0;
			this.btnClose.Text = "&Close";
			// 
			// FatalError
			// 
			this.AcceptButton = this.btnClose;
			this.ClientSize = new System.Drawing.Size(480, 266);
			this.Controls.Add(this.btnClose);
			this.Controls.Add(this.textDetails);
			this.Controls.Add(this.labelMessage);
			this.Font = new System.Drawing.Font("Arial", 8.25F);
			this.Name = "FatalError";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "TelsaRio Error";
			this.ResumeLayout(false);
		}
	}
}
