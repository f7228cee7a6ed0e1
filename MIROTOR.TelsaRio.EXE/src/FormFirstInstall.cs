/*
 * Shows a fixed-size, top-most dialog that collects a service address and an installation token
 * into two text boxes, which the URL and Token properties read and write directly. The boxes can
 * be filled by typing, by pasting raw clipboard text into one box, by reading appSettings entries
 * from a chosen XML config file, or by parsing labelled lines from clipboard text. The static
 * ParseConfigFile and ParsePlainText helpers hold the parsing and can be called without the form.
 * FormatPlainText builds text in the labelled-line form that ParsePlainText reads back.
 */
using System;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;
using MIROTOR.TelsaRio.Diagnostics;

namespace MIROTOR.TelsaRio.EXE {
	/// <summary>
	/// First-install dialog. The caller reads URL and Token after the dialog closes with OK.
	/// </summary>
	public class FormFirstInstall : System.Windows.Forms.Form {
		private System.Windows.Forms.GroupBox groupBox;
		private System.Windows.Forms.Label labelErrorImage;
		private System.Windows.Forms.Label labelMessage;
		private System.Windows.Forms.TextBox textToken;
		private System.Windows.Forms.TextBox textURL;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Button btnOK;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.LinkLabel linkCopyConfigFile;
		private System.Windows.Forms.LinkLabel linkPasteFromText;
		private System.Windows.Forms.Button btnPasteURL;
		private System.Windows.Forms.Button btnPasteToken;
		/// <summary>
		/// Built with the components container, so Dispose releases it along with the container.
		/// </summary>
		private System.Windows.Forms.ToolTip toolTip;
		private System.ComponentModel.IContainer components;

		public FormFirstInstall() {
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			// Only an explicit dispose releases the container; finalizer calls skip straight to
			// the base class.
			if( disposing ) {
				if (components != null) {
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent() {
			this.components = new System.ComponentModel.Container();
			System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(FormFirstInstall));
			this.groupBox = new System.Windows.Forms.GroupBox();
			this.labelErrorImage = new System.Windows.Forms.Label();
			this.labelMessage = new System.Windows.Forms.Label();
			this.textToken = new System.Windows.Forms.TextBox();
			this.textURL = new System.Windows.Forms.TextBox();
			this.label2 = new System.Windows.Forms.Label();
			this.label1 = new System.Windows.Forms.Label();
			this.btnOK = new System.Windows.Forms.Button();
			this.btnCancel = new System.Windows.Forms.Button();
			this.linkCopyConfigFile = new System.Windows.Forms.LinkLabel();
			this.linkPasteFromText = new System.Windows.Forms.LinkLabel();
			this.btnPasteURL = new System.Windows.Forms.Button();
			this.btnPasteToken = new System.Windows.Forms.Button();
			this.toolTip = new System.Windows.Forms.ToolTip(this.components);
			this.groupBox.SuspendLayout();
			this.SuspendLayout();
			// 
			// groupBox
			// 
			this.groupBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox.BackColor = System.Drawing.Color.White;
			this.groupBox.Controls.Add(this.labelErrorImage);
			this.groupBox.Controls.Add(this.labelMessage);
			this.groupBox.Location = new System.Drawing.Point(0, -8);
			this.groupBox.Name = "groupBox";
			this.groupBox.Size = new System.Drawing.Size(429, 48);
			this.groupBox.TabIndex = 16;
			this.groupBox.TabStop = false;
			// 
			// labelErrorImage
			// 
			this.labelErrorImage.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left)));
			this.labelErrorImage.Image = ((System.Drawing.Image)(resources.GetObject("labelErrorImage.Image")));
			this.labelErrorImage.Location = new System.Drawing.Point(8, 10);
			this.labelErrorImage.Name = "labelErrorImage";
			this.labelErrorImage.Size = new System.Drawing.Size(18, 32);
			this.labelErrorImage.TabIndex = 6;
			this.labelErrorImage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// labelMessage
			// 
			this.labelMessage.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
				| System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.labelMessage.Font = new System.Drawing.Font("Arial", 6.75F);
			this.labelMessage.Location = new System.Drawing.Point(34, 16);
			this.labelMessage.Name = "labelMessage";
			this.labelMessage.Size = new System.Drawing.Size(354, 23);
			this.labelMessage.TabIndex = 0;
			this.labelMessage.Text = "Please provide the internet address and installation token provided by MIROTOR, to connect to your TelsaRio service.";
			this.labelMessage.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// textToken
			// 
			this.textToken.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textToken.Location = new System.Drawing.Point(112, 88);
			this.textToken.MaxLength = 1000;
			this.textToken.Name = "textToken";
			this.textToken.Size = new System.Drawing.Size(244, 20);
			this.textToken.TabIndex = 1;
			this.textToken.Tag = "2";
			this.textToken.Text = "";
			this.toolTip.SetToolTip(this.textToken, "The installation token, usually in the form of ed88675a-ab8e-4d74-a4cc-f2fceda37532");
			// 
			// textURL
			// 
			this.textURL.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
				| System.Windows.Forms.AnchorStyles.Right)));
			this.textURL.Location = new System.Drawing.Point(112, 56);
			this.textURL.MaxLength = 1000;
			this.textURL.Name = "textURL";
			this.textURL.Size = new System.Drawing.Size(244, 20);
			this.textURL.TabIndex = 0;
			this.textURL.Tag = "1";
			this.textURL.Text = "";
			this.toolTip.SetToolTip(this.textURL, "The internet address, usually in the form of gtcp://server.com:1234/AutoUpdate.re" +
				"m");
			// 
			// label2
			// 
			this.label2.Location = new System.Drawing.Point(16, 88);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(96, 23);
			this.label2.TabIndex = 13;
			this.label2.Text = "Installation Token";
			this.label2.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// label1
			// 
			this.label1.Location = new System.Drawing.Point(16, 56);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(96, 23);
			this.label1.TabIndex = 10;
			this.label1.Text = "Internet Address";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
			// 
			// btnOK
			// 
			this.btnOK.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnOK.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.btnOK.Location = new System.Drawing.Point(228, 134);
			this.btnOK.Name = "btnOK";
			this.btnOK.TabIndex = 2;
			this.btnOK.Tag = "4";
			this.btnOK.Text = "&Ok";
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right);
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(308, 134);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.TabIndex = 3;
			this.btnCancel.Tag = "5";
			this.btnCancel.Text = "&Cancel";
			// 
			// linkCopyConfigFile
			// 
			this.linkCopyConfigFile.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.linkCopyConfigFile.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.linkCopyConfigFile.Location = new System.Drawing.Point(16, 137);
			this.linkCopyConfigFile.Name = "linkCopyConfigFile";
			this.linkCopyConfigFile.Size = new System.Drawing.Size(90, 16);
			this.linkCopyConfigFile.TabIndex = 17;
			this.linkCopyConfigFile.TabStop = true;
			this.linkCopyConfigFile.Text = "Read Config File";
			this.linkCopyConfigFile.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this.toolTip.SetToolTip(this.linkCopyConfigFile, "This option will prompt for the location of a TelsaRio config file.  It will then" +
				" read the installation settings from this file.");
			this.linkCopyConfigFile.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkCopyConfigFile_LinkClicked);
			// 
			// linkPasteFromText
			// 
			this.linkPasteFromText.Anchor = (System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left);
			this.linkPasteFromText.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.linkPasteFromText.Location = new System.Drawing.Point(106, 137);
			this.linkPasteFromText.Name = "linkPasteFromText";
			this.linkPasteFromText.Size = new System.Drawing.Size(96, 16);
			this.linkPasteFromText.TabIndex = 18;
			this.linkPasteFromText.TabStop = true;
			this.linkPasteFromText.Text = "Paste From Email";
			this.linkPasteFromText.TextAlign = System.Drawing.ContentAlignment.BottomLeft;
			this.toolTip.SetToolTip(this.linkPasteFromText, "This will parse the installation settings that have been copied to the clipboard" +
				" from an MIROTOR welcome letter.");
			this.linkPasteFromText.LinkClicked += new System.Windows.Forms.LinkLabelLinkClickedEventHandler(this.linkPasteFromText_LinkClicked);
			// 
			// btnPasteURL
			// 
			this.btnPasteURL.Image = ((System.Drawing.Image)(resources.GetObject("btnPasteURL.Image")));
			this.btnPasteURL.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.btnPasteURL.Location = new System.Drawing.Point(359, 55);
			this.btnPasteURL.Name = "btnPasteURL";
			this.btnPasteURL.Size = new System.Drawing.Size(24, 23);
			this.btnPasteURL.TabIndex = 19;
			this.toolTip.SetToolTip(this.btnPasteURL, "Paste the adress from the clipboard");
			this.btnPasteURL.Click += new System.EventHandler(this.btnPasteURL_Click);
			// 
			// btnPasteToken
			// 
			this.btnPasteToken.Image = ((System.Drawing.Image)(resources.GetObject("btnPasteToken.Image")));
			this.btnPasteToken.ImageAlign = System.Drawing.ContentAlignment.MiddleRight;
			this.btnPasteToken.Location = new System.Drawing.Point(359, 87);
			this.btnPasteToken.Name = "btnPasteToken";
			this.btnPasteToken.Size = new System.Drawing.Size(24, 23);
			this.btnPasteToken.TabIndex = 20;
			this.toolTip.SetToolTip(this.btnPasteToken, "Paste the token from the clipboard");
			this.btnPasteToken.Click += new System.EventHandler(this.btnPasteToken_Click);
			// 
			// toolTip
			// 
			this.toolTip.AutoPopDelay = 10000;
			this.toolTip.InitialDelay = 500;
			this.toolTip.ReshowDelay = 100;
			// 
			// FormFirstInstall
			// 
			this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
			this.ClientSize = new System.Drawing.Size(394, 168);
			this.Controls.Add(this.btnPasteToken);
			this.Controls.Add(this.btnPasteURL);
			this.Controls.Add(this.linkPasteFromText);
			this.Controls.Add(this.linkCopyConfigFile);
			this.Controls.Add(this.groupBox);
			this.Controls.Add(this.textToken);
			this.Controls.Add(this.textURL);
			this.Controls.Add(this.label2);
			this.Controls.Add(this.label1);
			this.Controls.Add(this.btnOK);
			this.Controls.Add(this.btnCancel);
			this.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormFirstInstall";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "Install TelsaRio";
			this.TopMost = true;
			this.groupBox.ResumeLayout(false);
			this.ResumeLayout(false);
		}
		#endregion

		/// <summary>
		/// Fills both boxes from the AutoUpdateURL and AutoUpdateToken appSettings entries of the
		/// chosen file; a key missing from the file clears its box.
		/// </summary>
		private void linkCopyConfigFile_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e) {

			using (OpenFileDialog dialog = new OpenFileDialog()) {

				dialog.Filter = "Config file (*.config)|*.config|All files (*.*)|*.*";
				if (dialog.ShowDialog(this) == DialogResult.OK) {
					
					try {

						string url; string token;
						// Parse errors from Load propagate to this handler, so a malformed file
						// shows a warning and leaves both text boxes unchanged.
						ParseConfigFile(dialog.FileName, out url, out token);

						// A null result clears the box, because TextBox shows null as empty text.
						textURL.Text = url;
						textToken.Text = token;

					} catch (Exception ex) {

						MessageBox.Show(this, "Unable to parse config file: " + ex.Message, "Error Reading Config", MessageBoxButtons.OK, MessageBoxIcon.Warning);
					}
				}
			}
		}

		private void linkPasteFromText_LinkClicked(object sender, System.Windows.Forms.LinkLabelLinkClickedEventArgs e) {

			try {

				IDataObject data = Clipboard.GetDataObject();
				if (data != null) {

					// Clipboard content that is not text gives null here, and the fields are left
					// untouched.
					string text = data.GetData(DataFormats.Text) as string;
					if (text != null) {

						string url; string token;
						// Text with no matching label lines returns two nulls, which clear both
						// boxes.
						ParsePlainText(text, out url, out token);

						textURL.Text = url;
						textToken.Text = token;
					}
				}

			} catch (Exception ex) {

				MessageBox.Show(this, "Unable to paste from clipboard: " + ex.Message, "Clipboard Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		/// <summary>
		/// Reads and writes the box text as is. Text pasted with the small paste button is not
		/// trimmed.
		/// </summary>
		public string URL {
			get { return textURL.Text; }
			set { textURL.Text = value; }
		}

		public string Token {
			get { return textToken.Text; }
			set { textToken.Text = value; }
		}

		/// <summary>
		/// Both outputs start as null, so a caller can test each one separately for "not found".
		/// </summary>
		public static void ParseConfigFile(string filename, out string url, out string token) {
			
			url = null;
			token = null;
			// A file that does not exist leaves both outputs null and throws nothing.
			if (System.IO.File.Exists(filename)) {

				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				// With no resolver, Load does not fetch external DTDs or entities named in the
				// chosen file.
				doc.XmlResolver = null;
				// A malformed file makes Load throw here, and the exception reaches the caller.
				doc.Load(filename);

				// Attempt to read our url and token from the configuration document
				System.Xml.XmlElement addUrl = doc.SelectSingleNode("configuration/appSettings/add[@key = \"AutoUpdateURL\"]") as System.Xml.XmlElement;
				// The XPath starts at the document node, so the root element must be named
				// configuration. The element names and the key values must match exactly,
				// including case.
				System.Xml.XmlElement addToken = doc.SelectSingleNode("configuration/appSettings/add[@key = \"AutoUpdateToken\"]") as System.Xml.XmlElement;
				// A missing key leaves its output null. A key present without a value attribute
				// gives an empty string, since GetAttribute returns an empty string in that case.
				if (addUrl != null) url = addUrl.GetAttribute("value").Trim();
				if (addToken != null) token = addToken.GetAttribute("value").Trim();
			}
		}

		/// <summary>
		/// The output is "-Internet Address:" then a tab and the url, a line break, then the token
		/// line in the same form. ParsePlainText matches each line because \s* takes the tab. The
		/// method returns null unless both values are non-empty.
		/// </summary>
		public static string FormatPlainText(string url, string token) {

			// Build and return the message
			if (url != null && url.Length > 0 && token != null && token.Length > 0)
				return String.Format("-Internet Address:\t{0}\r\n-Installation Token:\t{1}", url, token);
			return null;
		}

		public static void ParsePlainText(string text, out string url, out string token) {
		
			url = null;
			token = null;
			// Null or empty text leaves both outputs null.
			if (text == null || text.Length == 0)
				return;

			// Load and loop through the text line by line
			System.IO.StringReader reader = new System.IO.StringReader(text);
			// IgnorePatternWhitespace drops literal spaces from the pattern, so the gap between
			// the two words has to be written as \s. A leading dash and the colon are both
			// optional, and case is ignored.
			string line;
			
			// Parse the values out with regular expressions
			//	This is done because we want more flexability, also so that we could handle improper colone usage.
			System.Text.RegularExpressions.Regex urlExpr = new System.Text.RegularExpressions.Regex(@"^[-]?Internet\sAddress[:]?\s*(?<value>\S*)\s*$", System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.IgnoreCase);
			// The value is a single run of non-space characters, and the line may only hold
			// whitespace after it. "Internet Address: a b" therefore fails to match at all.
			// Because of the ^ anchor, a line indented with spaces before the dash also fails.
			System.Text.RegularExpressions.Regex tokenExpr = new System.Text.RegularExpressions.Regex(@"^[-]?Installation\sToken[:]?\s*(?<value>\S*)\s*$", System.Text.RegularExpressions.RegexOptions.IgnorePatternWhitespace | System.Text.RegularExpressions.RegexOptions.IgnoreCase);

			// Read through every line
			while ((line = reader.ReadLine()) != null) {
		
				// Attempt to parse the line as an address
				System.Text.RegularExpressions.Match match = urlExpr.Match(line);
				// A later matching line overwrites an earlier one, so the last address line in the
				// text wins. A line such as "Internet Address:" with nothing after it still
				// matches and sets url to an empty string.
				if (match.Success) url = match.Groups["value"].Value.Trim();

				// Attempt to parse the line as a token
				System.Text.RegularExpressions.Match match2 = tokenExpr.Match(line);
				// Each line is tested against both patterns, but no line can match both because
				// the labels differ.
				if (match2.Success) token = match2.Groups["value"].Value.Trim();
			}
		}
		/// <summary>
		/// Copies the whole clipboard text into the address box, with no parsing. Content that is
		/// not text leaves the box unchanged.
		/// </summary>
		private void btnPasteURL_Click(object sender, System.EventArgs e) {
			IDataObject data	= Clipboard.GetDataObject();
			string text			= data == null ? null : data.GetData(DataFormats.Text) as string;
			if (text != null)
				textURL.Text = text;
		}

		/// <summary>
		/// Works like the address paste, but fills the token box.
		/// </summary>
		private void btnPasteToken_Click(object sender, System.EventArgs e) {
			IDataObject data	= Clipboard.GetDataObject();
			string text			= data == null ? null : data.GetData(DataFormats.Text) as string;
			if (text != null)
				textToken.Text = text;
		}
	}
}
