/*
 * Checks a published version record in the background and reports the outcome in this dialog.
 * Loading the form starts the worker. The worker reads the record from the given URL, validates
 * it, and writes a status message and an optional download link into shared fields. The completion
 * handler then copies those fields into the dialog. Clicking the link opens the stored address.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace TelraVia
{
	public class CheckForUpdateDlg : Form
	{
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Compared against the published version; a published version equal to or older than this
		/// one counts as up to date.
		/// </summary>
		Version currentVersion;
		string versionInfoXmlUrl;
		string statusMsg = null;
		private Button buttonClose;
		private Label labelStatus;
		LinkLabel downloadLinkLabel = null;
		private FlowLayoutPanel flowLayoutPanel1;
		System.ComponentModel.BackgroundWorker backgroundWorker1;

		public CheckForUpdateDlg(string versionInfoXmlUrl, Version currentVersion)
		{
			this.versionInfoXmlUrl = versionInfoXmlUrl;
			this.currentVersion = currentVersion;
			InitializeComponent();
		}

		private void CheckForUpdateDlg_Load(object sender, EventArgs e)
		{
			// Keeps the network read off the UI thread; results reach the dialog only through
			// statusMsg and downloadLinkLabel.
			backgroundWorker1.RunWorkerAsync();
		}

		private void LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// Opens the normalized absolute URI stored as LinkData, not the displayed text.
				System.Diagnostics.Process.Start(downloadLinkLabel.Links[0].LinkData as string);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
			}
		}

		private void backgroundWorker1_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e)
		{
			// Check for updates
			var updateInfo = VersionChecker.ReadApplicationVersionInfo(versionInfoXmlUrl);

			// Did we find an error?
			var errorMessage = updateInfo.ErrorMessage;
			// An error ends the check early, so no link is built and only the message is shown.
			if (errorMessage != null)
			{
				statusMsg = errorMessage;
				return;
			}

			var productName = updateInfo.ProductName;
			var latestVersion = updateInfo.LatestVersion;
			var downloadUrl = updateInfo.DownloadUrl;
			var releaseDate = updateInfo.ReleaseDate;

			if (productName == null
			|| latestVersion == null
			|| downloadUrl == null
			|| releaseDate == null)
			{
				statusMsg = "Missing version information";
				return;
			}

			Uri downloadUri;
			// Only absolute http or https addresses pass; a relative path or an ftp address fails
			// here.
			if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out downloadUri)
			|| (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
			{
				statusMsg = "Invalid download URL";
				return;
			}

			// A non-empty installer URL skips the version comparison, so an upgrade is always
			// offered, yet the link still points at downloadUrl.
			if (string.IsNullOrEmpty(updateInfo.FenlarioDirectInstallerUrl))
			{
				// For example, published 2.0 against installed 2.1 gives a negative result and
				// reports up to date.
				if (latestVersion.CompareTo(currentVersion) <= 0)
				{
					statusMsg = "Your version of " + productName + " is up-to-date";
					return;
				}

				statusMsg = $"A new {productName} version {latestVersion} was released {releaseDate}.";
				statusMsg += "\n\nThe new version can be downloaded from:\n";
			}
			else
			{
				statusMsg = "An upgrade to " + productName + " is available.";
				statusMsg += "\n\nThe installer can be downloaded from:\n";
			}

			downloadLinkLabel = new LinkLabel();
			downloadLinkLabel.AutoSize = true;
			downloadLinkLabel.Text = downloadUrl;
			downloadLinkLabel.Links[0].LinkData = downloadUri.AbsoluteUri;
			downloadLinkLabel.Margin = new Padding(3, 6, 3, 3);
			downloadLinkLabel.LinkClicked += new LinkLabelLinkClickedEventHandler(LinkClicked);
		}

		private void backgroundWorker1_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
		{
			if (statusMsg != null)
				labelStatus.Text = statusMsg;

			// The link appears only when an update or upgrade message was built, and the top-down
			// panel places it below the status text.
			if (downloadLinkLabel != null)
				flowLayoutPanel1.Controls.Add(downloadLinkLabel);
		}

		private void CheckForUpdateDlg_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			backgroundWorker1.CancelAsync();
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code
		private void InitializeComponent()
		{
			buttonClose = new Button();
			labelStatus = new Label();
			flowLayoutPanel1 = new FlowLayoutPanel();
			backgroundWorker1 = new System.ComponentModel.BackgroundWorker();
			flowLayoutPanel1.SuspendLayout();
			SuspendLayout();
			//
			// buttonClose
			//
			buttonClose.Anchor = AnchorStyles.Bottom;
			buttonClose.AutoSize = true;
			buttonClose.DialogResult = DialogResult.Cancel;
			buttonClose.Location = new System.Drawing.Point(91, 60);
			buttonClose.Margin = new Padding(3, 8, 3, 3);
			buttonClose.Name = "buttonClose";
			buttonClose.Size = new System.Drawing.Size(75, 23);
			buttonClose.TabIndex = 0;
			buttonClose.Text = "Close";
			buttonClose.UseVisualStyleBackColor = true;
			//
			// labelStatus
			//
			labelStatus.AutoSize = true;
			labelStatus.Location = new System.Drawing.Point(3, 0);
			labelStatus.Name = "labelStatus";
			labelStatus.Size = new System.Drawing.Size(117, 13);
			labelStatus.TabIndex = 1;
			labelStatus.Text = "Checking for updates...";
			//
			// flowLayoutPanel1
			//
			flowLayoutPanel1.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Bottom;
			flowLayoutPanel1.AutoSize = true;
			flowLayoutPanel1.Controls.Add(labelStatus);
			flowLayoutPanel1.FlowDirection = FlowDirection.TopDown;
			flowLayoutPanel1.Location = new System.Drawing.Point(12, 12);
			flowLayoutPanel1.Name = "flowLayoutPanel1";
			flowLayoutPanel1.Size = new System.Drawing.Size(232, 37);
			flowLayoutPanel1.TabIndex = 2;
			//
			// backgroundWorker1
			//
			backgroundWorker1.WorkerSupportsCancellation = true;
			backgroundWorker1.DoWork += new System.ComponentModel.DoWorkEventHandler(backgroundWorker1_DoWork);
			backgroundWorker1.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(backgroundWorker1_RunWorkerCompleted);
			//
			// CheckForUpdateDlg
			//
			AcceptButton = buttonClose;
			AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			AutoSize = true;
			CancelButton = buttonClose;
			ClientSize = new System.Drawing.Size(256, 91);
			Controls.Add(flowLayoutPanel1);
			Controls.Add(buttonClose);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "CheckForUpdateDlg";
			ShowIcon = false;
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterParent;
			Text = "Check for Update";
			Load += new System.EventHandler(this.CheckForUpdateDlg_Load);
			FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.CheckForUpdateDlg_FormClosing);
			flowLayoutPanel1.ResumeLayout(false);
			flowLayoutPanel1.PerformLayout();
			ResumeLayout(false);
			PerformLayout();
		}
		#endregion
	}
}
