/*
 * Downloads an installer update to a temporary file, then installs it once no MySQLInstaller
 * process is running. The constructor starts the download. Each progress event restarts a
 * 30-second inactivity timer. Completion starts a 250 ms polling timer that kills running
 * installer processes until none remain, then calls Install. Install extracts the .msi from a zip
 * for commercial downloads, checks the MSI and the optional SHA-1 hash, and launches msiexec
 * without waiting for it. The polling timer raises its events on thread-pool threads, so UI
 * changes go through the Invoke helpers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;
using WexInstaller.Core.MSI;
using WexInstallerUpdater.Zip;
using System.Text.RegularExpressions;

namespace WexInstallerUpdater
{
	/// <summary>
	/// Summary description for MainForm.
	/// </summary>
	public class MainForm : Form
	{
		/// <summary>
		/// Path the download is written to; for commercial downloads it holds a zip that is deleted
		/// after extraction.
		/// </summary>
		private string _tempFile;
		private CookieAwareWebClient _webClient;
		/// <summary>
		/// Polling ticks spent waiting for installer processes; 40 ticks at 250 ms is the 10-second
		/// prompt point.
		/// </summary>
		private int _counter;
		/// <summary>
		/// Set while a polling tick runs, so an Elapsed event raised on another thread during a
		/// slow tick returns at once.
		/// </summary>
		private bool _processingTimer;
		/// <summary>
		/// Expected SHA-1 as uppercase hex without dashes, or null to skip the check.
		/// </summary>
		private string _hash;
		private bool _isCommercial;
		private CookieContainer _mosCookies;
		private System.Timers.Timer _killProcessTimer;
		/// <summary>
		/// File that is checked, hashed and installed: the download itself, or the extracted .msi
		/// for commercial downloads.
		/// </summary>
		private string _tempFinalFile;

		/// <summary>
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components;

		private Label StatusLabel;
		private ProgressBar DownloadProgressBar;
		private Button DialogCancelButton;
		private Timer DownloadTimeOutTimer;
		private PictureBox InstallerLogoPictureBox;

		public MainForm(string url, string hash, bool isCommercial)
		{
			_mosCookies = new CookieContainer();
			InitializeComponent();
			_killProcessTimer = new System.Timers.Timer();
			_hash = hash;
			_isCommercial = isCommercial;
			StartDownload(url);
		}

		/// <summary>
		/// Starts the download of an update.
		/// </summary>
		/// <param name="url">Url to download update from.</param>
		private void StartDownload(string url)
		{
			// GetTempFileName creates an empty file that DownloadFileAsync then overwrites.
			_tempFile = Path.GetTempFileName();
			_webClient = new CookieAwareWebClient();
			// Commercial downloads need the cookies the credentials dialog returns; cancelling the
			// dialog ends the process with exit code -1.
			if (_isCommercial)
			{
				MyOracleSupportCredentialsDialog mosCredentialsDialog = new MyOracleSupportCredentialsDialog();
				if (mosCredentialsDialog.ShowDialog(this) == DialogResult.OK)
				{
					_mosCookies = mosCredentialsDialog.MosCookies;
					_webClient.CookieContainer = _mosCookies;
				}
				else
				{
					_mosCookies = null;
					_webClient.CookieContainer = null;
					MessageBox.Show(Properties.Resources.MissingCredentials, Properties.Resources.InstallerTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					Environment.Exit(-1);
					return;
				}
			}

			_webClient.DownloadProgressChanged += DownloadProgressChanged;
			_webClient.DownloadFileCompleted += DownloadFileCompleted;
			DownloadTimeOutTimer.Tick += downloadUpdate_TimedOut;
			// Overrides the designer's 250 ms interval; DownloadProgressChanged restarts the
			// timer, so it fires only after 30 seconds without progress.
			DownloadTimeOutTimer.Interval = 30000;
			DownloadTimeOutTimer.Start();
			// Applied process-wide before the request is made, so the download uses TLS 1.2.
			ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
			_webClient.DownloadFileAsync(new Uri(url), _tempFile);
		}

		void downloadUpdate_TimedOut(object sender, EventArgs e)
		{
			DownloadFailed();
		}

		/// <summary>
		/// Handles failure to download a file update.
		/// </summary>
		private void DownloadFailed()
		{
			DownloadTimeOutTimer.Stop();
			// The failure is reported here, so the cancellation does not report it again.
			_webClient.DownloadFileCompleted -= DownloadFileCompleted;
			_webClient.CancelAsync();
			MessageBox.Show(Properties.Resources.DownloadErrorContactSupportOrRaiseBugText);
			CloseForm();
		}

		/// <summary>
		/// Event handler to handle file completion.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			DownloadTimeOutTimer.Stop();
			DownloadTimeOutTimer.Tick -= downloadUpdate_TimedOut;
			if (e.Cancelled)
			{
				MessageBox.Show(Properties.Resources.UpdateCancelledText);
				CloseForm();
				return;
			}
			if (e.Error != null)
			{
				DownloadFailed();
				return;
			}

			// On success, installation waits until no MySQLInstaller process runs; the check
			// repeats every 250 ms on a thread-pool thread.
			_killProcessTimer.Elapsed += killProcessTimer_Tick;
			_killProcessTimer.Interval = 250;
			_killProcessTimer.Start();
		}

		/// <summary>
		/// Event handler to handle progress changes.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
		{
			DownloadProgressBar.Maximum = 100;
			SetProgress(e.ProgressPercentage);
			// Stop then Start restarts the inactivity countdown from a full 30 seconds.
			DownloadTimeOutTimer.Stop();
			DownloadTimeOutTimer.Start();
		}

		private delegate void SetProgressCallback(int progress);
		private delegate void SetStatusTextCallback(string text);

		/// <summary>
		/// Helper method for allowing progress changes to be on a different thread.
		/// </summary>
		/// <param name="progress"></param>
		private void SetProgress(int progress)
		{
			// Invoke blocks the calling thread until the UI thread has run this same method again,
			// where InvokeRequired is false.
			if (DownloadProgressBar.InvokeRequired)
			{
				var d = new SetProgressCallback(SetProgress);
				Invoke(d, progress);
			}
			else
			{
				DownloadProgressBar.Value = progress;
			}
		}

		/// <summary>
		/// Helper method for allowing status updates to be on a different thread.
		/// </summary>
		/// <param name="text"></param>
		private void SetStatusText(string text)
		{
			if (StatusLabel.InvokeRequired)
			{
				var d = new SetStatusTextCallback(SetStatusText);
				Invoke(d, text);
			}
			else
			{
				StatusLabel.Text = text;
			}
		}

		private delegate void CloseFormCallback();

		private void CloseForm()
		{
			if (this.InvokeRequired)
			{
				var d = new CloseFormCallback(CloseForm);
				Invoke(d, new object[] { });
			}
			else
			{
				this.Close();
			}
		}

		/// <summary>
		/// Called from the polling timer thread once no installer process is left; each failure
		/// shows a message and closes the form, and the hash is checked only after the MSI has been
		/// read successfully.
		/// </summary>
		private void Install()
		{
			_tempFinalFile = _tempFile;

			try
			{
				if (_isCommercial)
				{
					// A random directory name under the temp folder keeps the extracted .msi apart
					// from other temporary files.
					string tempPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
					_tempFinalFile = Path.Combine(tempPath, MoveZipFile(_tempFile, tempPath));
				}

				Exception msiError = CheckMsiFile(_tempFinalFile);
				if (msiError != null)
				{
					// CheckMsiFile returns its error instead of throwing, so it is thrown here to
					// share the catch below.
					throw msiError;
				}
			}
			catch (Exception exc)
			{
				MessageBox.Show(Properties.Resources.ErrorApplyingUpdateText + Environment.NewLine + Environment.NewLine + exc.Message);
				CloseForm();
				return;
			}


			// For commercial downloads the hash is taken of the extracted .msi, not of the zip.
			if (!VerifyHash())
			{
				MessageBox.Show(Properties.Resources.SecurityCheckFailText);
				CloseForm();
				return;
			}

			try
			{
				SetStatusText("Installing...");
				SetProgress(0);
				// The path is quoted so spaces in it do not split the argument; msiexec is started
				// without waiting, and the form closes right after.
				var startInfo = new ProcessStartInfo("msiexec.exe", string.Format("/i \"{0}\"", _tempFinalFile));
				SetStatusText(string.Format("Executing {0} {1}", startInfo.FileName, startInfo.Arguments));
				Process.Start(startInfo);
			}
			catch (Exception exc)
			{
				MessageBox.Show(exc.Message, Properties.Resources.InstallerTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			CloseForm();
		}

		/// <summary>
		/// Extracts the first entry whose name ends in ".msi" into the directory destFile, deletes
		/// the zip and returns the entry name; with no such entry it throws ZipException and leaves
		/// the zip in place.
		/// </summary>
		string MoveZipFile(string zipfile, string destFile)
		{
			string msiFile;
			using (var szip = ZipFile.Read(zipfile))
			{
				msiFile = szip.FileNames.Find(name => name.EndsWith(".msi"));
				if (string.IsNullOrEmpty(msiFile))
				{
					throw new ZipException(string.Format("{0} not found in the {1} zip file", Path.GetFileName(destFile), zipfile));
				}
				szip.ExtractItem(msiFile, destFile);
			}
			File.Delete(zipfile);
			return msiFile;
		}

		Exception CheckMsiFile(string msiFile)
		{
			// An empty Manufacturer property is taken to mean the download is not a valid MSI.
			var data = MsiInterop.GetPropertyInfo(msiFile, "Manufacturer");
			if (string.IsNullOrEmpty(data))
			{
				StreamReader sr = new StreamReader(msiFile);
				var message = "Unknown error.";
				// Files over 256 bytes get a generic message; smaller files are scanned as text
				// for an error reply.
				if (sr.BaseStream.Length > 256)
				{
					message = "Bad download. Temp file removed. Please try again.";
				}
				else
				{
					// Matches text after "message>" up to "</message" on one line, e.g.
					// "<message>Not authorized</message>" gives "Not authorized".
					Regex regexp = new Regex(@"(?<=message>)[\S\s]*?(?=\<\/message)");
					while (!sr.EndOfStream)
					{
						var line = sr.ReadLine();
						var result = regexp.Match(line);
						if (result.Success)
						{
							message = result.Groups[0].ToString();
							break;
						}
					}
				}
				sr.Close();
				return new Exception(message);
			}
			return null;
		}

		private bool VerifyHash()
		{
			// No expected hash was passed on the command line, so the check is skipped.
			if (_hash == null)
			{
				return true;
			}
			// GetShaHash returns null when the file cannot be read, which never equals a non-null
			// hash, so the check fails.
			return string.CompareOrdinal(GetShaHash(_tempFinalFile), _hash) == 0;
		}

		public static string GetShaHash(string pathName)
		{
			string sha1 = "";

			var shaM = new SHA1CryptoServiceProvider();
			try
			{
				Stream fileStream = new FileStream(pathName, FileMode.Open);
				var hash = shaM.ComputeHash(fileStream);
				fileStream.Close();
				// BitConverter gives uppercase pairs joined by dashes, e.g. bytes 0xAB, 0x01 give
				// "AB-01", and removing the dashes gives "AB01".
				sha1 = BitConverter.ToString(hash).Replace("-", "");
			}
			catch (Exception)
			{
				return null;
			}
			return sha1;
		}

		/// <summary>
		/// Handles clicks of the cancel button.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		private void DialogCancelButton_Click(object sender, EventArgs e)
		{
			if (_webClient != null)
			{
				_webClient.CancelAsync();
				_webClient.Dispose();
			}
			// Stopped so the inactivity timer cannot report a failure after the form closes.
			DownloadTimeOutTimer.Stop();
			CloseForm();
		}

		/// <summary>
		/// Attempts to close MySQLInstaller.exe executable.
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		void killProcessTimer_Tick(object sender, EventArgs e)
		{
			if (_processingTimer)
			{
				return;
			}
			_processingTimer = true;
			//get any processes with the name MySQLInstaller
			var installerProcesses = Process.GetProcessesByName("MySQLInstaller");
			// When no process is left, polling stops and installation runs on this thread.
			if (installerProcesses.Length == 0)
			{
				_killProcessTimer.Stop();
				Install();
				return;
			}
			else
			{
				//if they are not closing after 10 seconds give users the option to cancel
				if (_counter == 40)
				{
					//if he selects no, close the updater:
					if (MessageBox.Show(Properties.Resources.WaitForExitQuestionText, Properties.Resources.WaitForExitTitleText,
							MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
					{
						// Answering No at the 40-tick (10-second) prompt stops polling and closes
						// without installing.
						_killProcessTimer.Stop();
						CloseForm();
						_processingTimer = false;
						return;
					}
					// Answering Yes restarts the count; no process is killed on this tick.
					_counter = 0;
				}
				else
				{
					if (_counter == 0)
					{
						SetStatusText(Properties.Resources.WaitingToExitStatusText);
					}
					else if (_counter % 4 == 0)
					{
						// A dot is appended every fourth tick, about once a second.
						SetStatusText(StatusLabel.Text + ".");
					}
					_counter++;
					// Each tick below 40 kills every running MySQLInstaller process; the next tick
					// checks whether they have exited.
					foreach (var installerProcess in installerProcesses)
					{
						installerProcess.Kill();
					}
				}
			}
			_processingTimer = false;
		}

		#region Windows Forms Designer generated code

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
			this.StatusLabel = new System.Windows.Forms.Label();
			this.DownloadProgressBar = new System.Windows.Forms.ProgressBar();
			this.DialogCancelButton = new System.Windows.Forms.Button();
			this.DownloadTimeOutTimer = new System.Windows.Forms.Timer(this.components);
			this.InstallerLogoPictureBox = new System.Windows.Forms.PictureBox();
			((System.ComponentModel.ISupportInitialize)(this.InstallerLogoPictureBox)).BeginInit();
			this.SuspendLayout();
			// 
			// StatusLabel
			// 
			this.StatusLabel.AutoSize = true;
			this.StatusLabel.Location = new System.Drawing.Point(9, 89);
			this.StatusLabel.Name = "StatusLabel";
			this.StatusLabel.Size = new System.Drawing.Size(147, 15);
			this.StatusLabel.TabIndex = 0;
			this.StatusLabel.Text = "Downloading the update...";
			// 
			// DownloadProgressBar
			// 
			this.DownloadProgressBar.Location = new System.Drawing.Point(12, 110);
			this.DownloadProgressBar.Name = "DownloadProgressBar";
			this.DownloadProgressBar.Size = new System.Drawing.Size(421, 23);
			this.DownloadProgressBar.TabIndex = 1;
			// 
			// DialogCancelButton
			// 
			this.DialogCancelButton.Location = new System.Drawing.Point(444, 109);
			this.DialogCancelButton.Name = "DialogCancelButton";
			this.DialogCancelButton.Size = new System.Drawing.Size(75, 25);
			this.DialogCancelButton.TabIndex = 2;
			this.DialogCancelButton.Text = "Cancel";
			this.DialogCancelButton.UseVisualStyleBackColor = true;
			this.DialogCancelButton.Click += new System.EventHandler(this.DialogCancelButton_Click);
			// 
			// DownloadTimeOutTimer
			// 
			this.DownloadTimeOutTimer.Interval = 250;
			// 
			// InstallerLogoPictureBox
			// 
			this.InstallerLogoPictureBox.Image = global::WexInstallerUpdater.Properties.Resources.MySQLInstallerLogo;
			this.InstallerLogoPictureBox.Location = new System.Drawing.Point(12, 12);
			this.InstallerLogoPictureBox.Name = "InstallerLogoPictureBox";
			this.InstallerLogoPictureBox.Size = new System.Drawing.Size(216, 64);
			this.InstallerLogoPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.InstallerLogoPictureBox.TabIndex = 3;
			this.InstallerLogoPictureBox.TabStop = false;
			// 
			// MainForm
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Inherit;
			this.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(249)))), ((int)(((byte)(249)))), ((int)(((byte)(249)))));
			this.ClientSize = new System.Drawing.Size(529, 145);
			this.ControlBox = false;
			this.Controls.Add(this.InstallerLogoPictureBox);
			this.Controls.Add(this.DialogCancelButton);
			this.Controls.Add(this.DownloadProgressBar);
			this.Controls.Add(this.StatusLabel);
			this.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.Name = "MainForm";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "MySQL Installer Update Tool";
			((System.ComponentModel.ISupportInitialize)(this.InstallerLogoPictureBox)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();
		}
		#endregion
	}
}
