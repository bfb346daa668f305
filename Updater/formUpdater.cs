/*
 * Runs an update check on a background worker as soon as the form loads: it compares the installed
 * assembly's version with the latest version in a remote XML manifest, then follows the manifest's
 * chain of UPDATE nodes from the current version through their nextVersion links. For each step in
 * the chain it runs pre-actions, downloads the step's files with byte-level progress, runs any
 * install commands on those files, then runs post-actions. The worker passes ProgressUpdateData
 * through ReportProgress, and the UI handler treats two negative progress values specially: one
 * hides the bar, the other closes the form. The form refuses to close until m_bCanClose is set.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using System.Xml;
using System.Reflection;
using System.Net;

namespace Updater
{
	public class formUpdater : Form
	{
		#region Constants
		private const string m_csVERSIONING_ASSEMBLY = "UpdateVersioningAssembly";
		private const string m_csVERSIONING_SOURCE = "UpdateProviderSource";

		private const string m_csAPPLICATION_NAME = "UpdateApplicationName";

		private const string m_csIMAGE_FILE = "UpdateImageFile";

		/// <summary>
		/// GetFileSize returns this when the URL is empty or the HEAD request throws.
		/// </summary>
		private const int m_ciUNKNOWN_FILE_SIZE = -1;

		/// <summary>
		/// Used as the progress value to show only text: the handler hides the bar and the byte
		/// label.
		/// </summary>
		private const int m_ciPROGRESS_UNKNOWN = -1;
		/// <summary>
		/// Tells the progress handler to set the close flag and close the form.
		/// </summary>
		private const int m_ciPROGRESS_FINISHED = -2;

		/// <summary>
		/// Values of a PREACTION/POSTACTION type attribute: RUN starts a process and waits for it,
		/// SPAWN starts one without waiting, KILL ends processes by name.
		/// </summary>
		private const string m_csACTION_RUN = "RUN";
		private const string m_csACTION_SPAWN = "SPAWN";
		private const string m_csACTION_KILL = "KILL";
		#endregion
		#region Instance Variables
		/// <summary>
		/// Read by FormClosing. The worker sets it on each early-exit and error path, and the
		/// progress handler sets it before closing.
		/// </summary>
		private bool m_bCanClose = false;
		private string m_sApplicationName;

		private string m_sImageFile;
		private bool m_bUpdatingProgress = false;
		private System.Windows.Forms.GroupBox m_groupDetails;
		private System.Windows.Forms.PictureBox m_picHeader;
		private System.Windows.Forms.ProgressBar m_progressBar;
		private System.Windows.Forms.Label m_labelProgress;
		private System.Windows.Forms.Label m_labelText;
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.PictureBox pictureBox1;



		private System.ComponentModel.BackgroundWorker m_workerUpdate;
		#endregion

		/// <summary>
		/// Carries label text and bar range to the UI as ReportProgress user state. The worker
		/// reuses and changes one instance across all its reports.
		/// </summary>
		private class ProgressUpdateData
		{
			public int Min;
			public int Max;
			public int Value;

			public string Text;

			public string Progress;
	
			public ProgressUpdateData()
			{
				Min = 0;
				Max = 100;
				Value = 0;

				Text = string.Empty;
		
				Progress = string.Empty;
			}
		}


		public formUpdater()
		{
			InitializeComponent();
		}


		/// <summary>
		/// Blocks every close, including the user's, until the flag is set. The designer also turns
		/// off the control box.
		/// </summary>
		private void formUpdater_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
		{
			if (!m_bCanClose)
				e.Cancel = true;
		}

		/// <summary>
		/// The name must be set before the worker starts, because every manifest query in DoWork
		/// filters on it.
		/// </summary>
		private void formUpdater_Load(object sender, EventArgs e)
		{
			m_sApplicationName = "Pureiblocker";

			m_workerUpdate.RunWorkerAsync();
		}






		/// <summary>
		/// Runs on the worker thread. Every UI change goes through ReportProgress.
		/// </summary>
		private void m_workerUpdate_DoWork(object sender, DoWorkEventArgs e)
		{
			ProgressUpdateData pud = new ProgressUpdateData();

			pud.Text = "Checking for updates...";
			m_workerUpdate.ReportProgress(m_ciPROGRESS_UNKNOWN, pud);
			System.Threading.Thread.Sleep(500);
			int iProcessIndex = 0;
			try
			{
				string sEntryAssemblyName = "DradaTo.Applications.Pureiblocker";
				// The version is read from the named assembly. If the load fails, control goes to
				// the catch with iProcessIndex still 0, which reports that no updates are
				// available.
				Assembly assembly = System.Reflection.Assembly.Load(sEntryAssemblyName);
				Version version = assembly.GetName().Version;


				string sCurrentVersion = version.ToString();
				
				string sVersionSource = "http://updates.contentfilter.example/update.xml";

				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				
				doc.Load(sVersionSource);

				string sLatestVersion = doc.SelectSingleNode("UPDATES/APPLICATION[@name='" + m_sApplicationName + "']/@latestVersion").Value;
				
				if (sLatestVersion == sCurrentVersion)
				{
					pud.Text = "No updates are available at this time.";
					m_workerUpdate.ReportProgress(m_ciPROGRESS_UNKNOWN, pud);
					// The flag is set first, then a 3-second pause keeps the message visible
					// before FINISHED closes the form.
					m_bCanClose = true;
					System.Threading.Thread.Sleep(3000);
					m_workerUpdate.ReportProgress(m_ciPROGRESS_FINISHED, pud);
					
					return;
				}


				string sNextVersion;
				// The UPDATE node for the installed version. Its nextVersion attribute starts the
				// chain.
				XmlNode node = doc.SelectSingleNode("UPDATES/APPLICATION[@name='" + m_sApplicationName + "']/UPDATE[@version='" + sCurrentVersion + "']");
				
				int iTotal = 0;
				
				// This first pass only counts the steps, for the "Update i of N" text. Example:
				// current 1.0, UPDATE 1.0→1.1 and 1.1→1.2, latest 1.2. The loop runs twice, so
				// iTotal is 2. It also stops on an empty nextVersion or a missing target node.
				while (true)
				{	
					sNextVersion = node.Attributes["nextVersion"].Value;
					
					if (sNextVersion.Length == 0)
						break;

					node = doc.SelectSingleNode("UPDATES/APPLICATION[@name='" + m_sApplicationName + "']/UPDATE[@version='" + sNextVersion + "']");
						
					if (node == null)
						break;
					
					iTotal++;

					if (sLatestVersion == sNextVersion)
						break;
				}

				// Zero when the current node's nextVersion is empty or names no UPDATE node.
				if (iTotal == 0)
				{
					pud.Text = "No updates are available at this time.";
					m_workerUpdate.ReportProgress(m_ciPROGRESS_UNKNOWN, pud);
					m_bCanClose = true;
					System.Threading.Thread.Sleep(3000);
					m_workerUpdate.ReportProgress(m_ciPROGRESS_FINISHED, pud);

					return;
				}

				iProcessIndex = 0;
				// The second pass restarts from the current version and repeats the same walk,
				// this time applying each step.
				node = doc.SelectSingleNode("UPDATES/APPLICATION[@name='" + m_sApplicationName + "']/UPDATE[@version='" + sCurrentVersion + "']");



				while (true)
				{

					
					sNextVersion = node.Attributes["nextVersion"].Value;
					if (sNextVersion.Length == 0)
						break;

					node = doc.SelectSingleNode("UPDATES/APPLICATION[@name='" + m_sApplicationName + "']/UPDATE[@version='" + sNextVersion + "']");

					if (node == null)
						break;

					iProcessIndex++;

					XmlNodeList nlPreActions = node.SelectNodes("PREACTION");

					// An error in one action is swallowed so that the remaining actions still run.
					foreach (XmlNode nodePreAction in nlPreActions)
					{
						try
						{
							string sType = nodePreAction.Attributes["type"].Value;
							string sValue = nodePreAction.Attributes["value"].Value;

							switch (sType)
							{
								case m_csACTION_RUN:
									RunProcess(sValue);
									break;

								case m_csACTION_SPAWN:
									RunProcess(sValue, false);
									break;

								case m_csACTION_KILL:
									KillProcess(sValue);
									break;

							}
						}
						catch 
						{

						}
					}



					pud.Text = "Downloading Update " + iProcessIndex + " of " + iTotal + "...";
					
					m_workerUpdate.ReportProgress(m_ciPROGRESS_UNKNOWN, pud);

					XmlNodeList nlFile = node.SelectNodes("FILE");

					int iTotalSize = 0;

					foreach (XmlNode nodeFile in nlFile)
					{
						// Total HEAD-reported size of this step's files. It becomes the bar
						// maximum.
						iTotalSize += GetFileSize(nodeFile.Attributes["remoteName"].Value);
					}

					pud.Min = 0;
					pud.Max = iTotalSize;
					pud.Value = 0;

					pud.Progress = "Downloading Update 0 bytes of " + iTotalSize + " bytes";

					// A progress value of 0, rather than UNKNOWN, makes the handler apply Min/Max
					// and show the bar.
					m_workerUpdate.ReportProgress(0, pud);


					foreach (XmlNode nodeFile in nlFile)
					{
						// Each call continues from pud.Value, so the byte count accumulates across
						// all files of this step.
						DownloadFile(nodeFile.Attributes["remoteName"].Value, nodeFile.Attributes["localName"].Value, pud);

					}

					pud.Text = "Installing Update " + iProcessIndex + " of " + iTotal + "...";
					m_workerUpdate.ReportProgress(m_ciPROGRESS_UNKNOWN, pud);

					// Install commands run only after every file has downloaded, in manifest
					// order, each waited for.
					foreach (XmlNode nodeFile in nlFile)
					{
						if (nodeFile.Attributes["runCommand"] != null)
							RunProcess(nodeFile.Attributes["runCommand"].Value);
					}


					XmlNodeList nlPostActions = node.SelectNodes("POSTACTION");

					foreach (XmlNode nodePostAction in nlPostActions)
					{
						try
						{
					
							string sType = nodePostAction.Attributes["type"].Value;
							string sValue = nodePostAction.Attributes["value"].Value;

							switch (sType)
							{
								case m_csACTION_RUN:
									RunProcess(sValue);
									break;

								case m_csACTION_KILL:
									KillProcess(sValue);
									break;

								case m_csACTION_SPAWN:
									RunProcess(sValue, false);
									break;
							}
						}
						catch 
						{

						}
					}



					// Stops after the step that reaches the latest version, even if that node
					// links further.
					if (sLatestVersion == sNextVersion)
						break;

				}

				// The handler sets the close flag itself when it receives FINISHED.
				m_workerUpdate.ReportProgress(m_ciPROGRESS_FINISHED, pud);
			}
			catch (Exception)
			{
				// Index 0 means the failure came before any update step began.
				if (iProcessIndex == 0)
					pud.Text = "No updates are available at this time.";
				else
					pud.Text = "Update " + iProcessIndex + " could not be installed. Please try again later.";
				m_bCanClose = true;
				m_workerUpdate.ReportProgress(m_ciPROGRESS_UNKNOWN, pud);
				System.Threading.Thread.Sleep(3000);
				m_workerUpdate.ReportProgress(m_ciPROGRESS_FINISHED, pud);
			}

		}



		
		/// <summary>
		/// Asks for the size with a HEAD request and casts ContentLength to int.
		/// </summary>
		public int GetFileSize(string sUrl)
		{

			if (sUrl.Length == 0)
				return m_ciUNKNOWN_FILE_SIZE;

			try
			{
				WebRequest myWebRequest;

				myWebRequest = WebRequest.Create(sUrl);
				myWebRequest.Method = "HEAD";
				WebResponse myWebResponse = myWebRequest.GetResponse();

				int iSize = (int)myWebResponse.ContentLength;
				myWebResponse.Close();

				return iSize;
			}
			catch 
			{
				return m_ciUNKNOWN_FILE_SIZE;
			}

		}

		/// <summary>
		/// Replaces any existing local file and streams the response into it in 10 KB reads. It
		/// reports after every read, including the final zero-byte read, and returns 0 on every
		/// path that returns.
		/// </summary>
		private int DownloadFile(string sUrl, string sFilename, ProgressUpdateData progressData)
		{
			if (sUrl.Length == 0 || sFilename.Length == 0)
				return 0;

			WebRequest myWebRequest;
			WebResponse myWebResponse;

			myWebRequest = WebRequest.Create(sUrl);
			myWebResponse = myWebRequest.GetResponse();
			FileStream fs = null;
			try
			{
				Stream responseStream = myWebResponse.GetResponseStream();

				byte[] buf = new byte[10 * 1024];
		
				if (System.IO.File.Exists(sFilename))
					System.IO.File.Delete(sFilename);

				// now we create the FileStream object.
				fs = System.IO.File.Create(sFilename);
		
				// Starts from the shared running total rather than zero, so several files fill one
				// bar of size Max.
				int iTotal = progressData.Value;

				int iSize;
				do
				{		
					// read bytes from webpage object.
					iSize = responseStream.Read(buf, 0, buf.Length);

					// save them in file.
					fs.Write(buf, 0, iSize);

					iTotal += iSize;
					progressData.Value = iTotal;

					progressData.Progress = "Downloaded " + iTotal.ToString() + " bytes of " + progressData.Max  + " bytes";

				
					// The byte total itself is sent as the progress value. The handler only
					// applies it when it falls within the bar's range.
					m_workerUpdate.ReportProgress(iTotal, progressData);

				} while ( iSize > 0);
			}
			finally
			{
				myWebResponse.Close();
				if (fs != null)
					fs.Close();
			}

			return 0;
		}

		/// <summary>
		/// Runs on the UI thread for each ReportProgress from the worker.
		/// </summary>
		private void m_workerUpdate_ProgressChanged(object sender, ProgressChangedEventArgs e)
		{
			if (e.ProgressPercentage == m_ciPROGRESS_FINISHED)
			{
				m_bCanClose = true;
				// The flag is set before Close so that FormClosing lets the close go through.
				Close();
				m_bUpdatingProgress = false;
				
				return;
			}
			
			try
			{

				if (e.ProgressPercentage != m_ciPROGRESS_UNKNOWN)
				{
					// The range check keeps the Value setter from throwing before Min/Max are
					// updated further down. Any other exception in this block is swallowed by the
					// empty catch.
					if (m_progressBar.Value != e.ProgressPercentage &&
						e.ProgressPercentage <= m_progressBar.Maximum && e.ProgressPercentage >= m_progressBar.Minimum)
						m_progressBar.Value = e.ProgressPercentage;
				}
				else
				{
					if (m_progressBar.Visible)
						m_progressBar.Visible = false;

					if (m_labelProgress.Visible)
						m_labelProgress.Visible = false;
				}

				if (e.UserState == null)
					return;

				ProgressUpdateData pud = (ProgressUpdateData)e.UserState;

				m_labelText.Text = pud.Text;
				
				m_labelProgress.Text = pud.Progress;

				if (e.ProgressPercentage != m_ciPROGRESS_UNKNOWN)
				{

					// Min/Max come from the user state. Value is set again after them, so a total
					// that was out of range under the old maximum is applied here.
					if (m_progressBar.Minimum != pud.Min)
						m_progressBar.Minimum = pud.Min;

					if (m_progressBar.Maximum != pud.Max)
						m_progressBar.Maximum = pud.Max;

					if (m_progressBar.Value != e.ProgressPercentage)
						m_progressBar.Value = e.ProgressPercentage;

					if (!m_progressBar.Visible)
						m_progressBar.Visible = true;

					if (!m_labelProgress.Visible)
						m_labelProgress.Visible = true;

				
				}
			}
			catch
			{ ; }

			m_bUpdatingProgress = false;
		

		}


		/// <summary>
		/// Ends every process whose name matches and waits for each to exit before returning.
		/// </summary>
		public void KillProcess(string sProcessName)
		{

			Process[] processes = Process.GetProcessesByName(sProcessName);
			
			foreach (Process process in processes)
			{
				process.Kill();
				process.WaitForExit();
			}
	
		}

		public void RunProcess(string sProcessName)
		{
			RunProcess(sProcessName, true);
		}

		/// <summary>
		/// Process.Start receives the string as given. With bWait false the method returns at once.
		/// </summary>
		public void RunProcess(string sProcessName, bool bWait)
		{
			Process process = Process.Start(sProcessName);
			if (bWait)
				process.WaitForExit();
	
		}


		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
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
		private void InitializeComponent()
		{
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(formUpdater));
            this.m_groupDetails = new System.Windows.Forms.GroupBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.m_progressBar = new System.Windows.Forms.ProgressBar();
            this.m_labelProgress = new System.Windows.Forms.Label();
            this.m_labelText = new System.Windows.Forms.Label();
            this.m_workerUpdate = new System.ComponentModel.BackgroundWorker();
            this.m_picHeader = new System.Windows.Forms.PictureBox();
            this.m_groupDetails.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picHeader)).BeginInit();
            this.SuspendLayout();
            // 
            // m_groupDetails
            // 
            this.m_groupDetails.Controls.Add(this.pictureBox1);
            this.m_groupDetails.Controls.Add(this.m_progressBar);
            this.m_groupDetails.Controls.Add(this.m_labelProgress);
            this.m_groupDetails.Controls.Add(this.m_labelText);
            this.m_groupDetails.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_groupDetails.Location = new System.Drawing.Point(12, 56);
            this.m_groupDetails.Name = "m_groupDetails";
            this.m_groupDetails.Size = new System.Drawing.Size(423, 152);
            this.m_groupDetails.TabIndex = 0;
            this.m_groupDetails.TabStop = false;
            this.m_groupDetails.Text = "Automatic Updates";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(9, 19);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(64, 64);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.AutoSize;
            this.pictureBox1.TabIndex = 2;
            this.pictureBox1.TabStop = false;
            // 
            // m_progressBar
            // 
            this.m_progressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_progressBar.Location = new System.Drawing.Point(9, 89);
            this.m_progressBar.Name = "m_progressBar";
            this.m_progressBar.Size = new System.Drawing.Size(408, 24);
            this.m_progressBar.TabIndex = 1;
            this.m_progressBar.Visible = false;
            // 
            // m_labelProgress
            // 
            this.m_labelProgress.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_labelProgress.Location = new System.Drawing.Point(6, 122);
            this.m_labelProgress.Name = "m_labelProgress";
            this.m_labelProgress.Size = new System.Drawing.Size(411, 27);
            this.m_labelProgress.TabIndex = 0;
            this.m_labelProgress.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.m_labelProgress.Visible = false;
            // 
            // m_labelText
            // 
            this.m_labelText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_labelText.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.m_labelText.Location = new System.Drawing.Point(91, 27);
            this.m_labelText.Name = "m_labelText";
            this.m_labelText.Size = new System.Drawing.Size(326, 45);
            this.m_labelText.TabIndex = 0;
            this.m_labelText.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // m_workerUpdate
            // 
            this.m_workerUpdate.WorkerReportsProgress = true;
            this.m_workerUpdate.DoWork += new System.ComponentModel.DoWorkEventHandler(this.m_workerUpdate_DoWork);
            this.m_workerUpdate.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.m_workerUpdate_ProgressChanged);
            // 
            // m_picHeader
            // 
            this.m_picHeader.BackColor = System.Drawing.Color.White;
            this.m_picHeader.Dock = System.Windows.Forms.DockStyle.Top;
            this.m_picHeader.Image = ((System.Drawing.Image)(resources.GetObject("m_picHeader.Image")));
            this.m_picHeader.Location = new System.Drawing.Point(0, 0);
            this.m_picHeader.Name = "m_picHeader";
            this.m_picHeader.Size = new System.Drawing.Size(451, 50);
            this.m_picHeader.TabIndex = 1;
            this.m_picHeader.TabStop = false;
            // 
            // formUpdater
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.ClientSize = new System.Drawing.Size(451, 220);
            this.ControlBox = false;
            this.Controls.Add(this.m_picHeader);
            this.Controls.Add(this.m_groupDetails);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "formUpdater";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.formUpdater_FormClosing);
            this.Load += new System.EventHandler(this.formUpdater_Load);
            this.m_groupDetails.ResumeLayout(false);
            this.m_groupDetails.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.m_picHeader)).EndInit();
            this.ResumeLayout(false);

		}
		#endregion

	
	}
}
