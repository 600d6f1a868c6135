/*
 * Shows a Windows Forms progress dialog for a two-step download, with the application's icon, name
 * and a cancel button. The caller sets byte counts through SetProgress or through the TotalBytes
 * and CompletedBytes properties. Each update redraws the "[step/2]" megabyte status, the progress
 * bar and an elapsed and estimated remaining time. Cancelling only sets a flag that the caller
 * must read from Canceled.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using RALNONO.Ge.ClickOnce.Core.Properties;

namespace RALNONO.Ge.ClickOnce.Core
{
	public class ClickOnceInstallDialog : System.Windows.Forms.Form
	{
		private string applicationName = null;
		private long totalBytes = 0;
		private long completedBytes = 0;
		private bool canceled = false;

		private PictureBox	imgApplogo;
		private Label		lblMessage;
		private Label		lblProgressStatus;
		private ProgressBar pgbProgress;
		private Label		lblTime;
		private Button		btnCancel;
		private IContainer	components;

		/// <summary>
		/// The time shown starts when the dialog object is created, not when it is first shown.
		/// </summary>
		private DateTime	startTime = DateTime.Now;
		private DateTime	currentTime = DateTime.Now;
		private int step = 1;


		// Constructors

		internal ClickOnceInstallDialog()
		{
			InitializeComponent();
        }

        internal ClickOnceInstallDialog(string appName, Icon appIcon)
        {
			InitializeComponent();

			this.SuspendLayout();
			// Failures while setting the title, the message or the icon are swallowed so that the
			// dialog still opens without them.
			try {
				this.applicationName = appName;
				this.Text = string.Format(Resources.InstallFormTitle, appName);

				lblMessage.Text = string.Format(Resources.ClickOnceInstallFormMessage, appName);
				lblTime.Text = string.Empty;

				this.Icon = appIcon;
				// ToBitmap makes a separate bitmap, so the temporary 48x48 icon can be disposed
				// here.
				using (Icon logo = new Icon(appIcon, 48, 48)) {
					this.imgApplogo.Image = logo.ToBitmap();
				}
			}
			catch {
			}
			this.ResumeLayout();
        }


		// Public Properties

		/// <summary>
		/// Total length of content in bytes.
		/// </summary>
		public long TotalBytes
		{
			get { return this.totalBytes; }
			set
			{
				// The setter does not assign the field directly; SetProgress does, and the UI is
				// refreshed only when the value changes.
				if (this.totalBytes != value)
					SetProgress(value, this.completedBytes, this.step);
			}
		}

		/// <summary>
		/// Current length of completed content in bytes.
		/// </summary>
		public long CompletedBytes
		{
			get { return this.completedBytes; }
			set
			{
				if (this.completedBytes != value)
					SetProgress(this.totalBytes, value, this.step);
			}
		}

		/// <summary>
		/// Enable to cancel.
		/// </summary>
		public bool CanCancel
		{
			get { return this.btnCancel.Enabled; }
			set { this.btnCancel.Enabled = value; }
		}

		/// <summary>
		/// Completed percentage value.
		/// </summary>
		public int CompletedPercentage
		{
			get
			{
				// Zero completed gives 0 before any division; zero total with some progress gives
				// 100. Multiplying before dividing keeps integer precision: 3,000,000 of
				// 12,000,000 bytes gives 25.
				if (this.completedBytes == 0)
					return 0;

				if (this.totalBytes == 0)
					return 100;

				return (int)(this.completedBytes * 100 / this.totalBytes);
			}
		}

		/// <summary>
		/// Was canceled or not.
		/// </summary>
		public bool Canceled
		{
			get { return this.canceled; }
		}

		public int Step
		{
			get { return this.step; }
			// A step of 0 is stored as 1.
			set { this.step = value == 0 ? 1 : value; }
		}


		// Events Handler

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// Nothing is stopped here; disabling the button blocks repeat clicks until the caller
			// checks Canceled.
			this.btnCancel.Enabled = false;
			this.canceled = true;
		}


		// Public Methods

		public void SetProgress(long totalBytes, long completedBytes, int step)
		{
			this.totalBytes = totalBytes;
			this.completedBytes = completedBytes;
			this.step = step;

			// download status
			this.lblProgressStatus.Text = string.Format("[{0}/2] ", this.step) + string.Format(Resources.InstallFormProgressStatus_Downloading, string.Format("{0:f1}", ConvertBytesToMegabytes(this.completedBytes)), string.Format("{0:f1}", ConvertBytesToMegabytes(this.totalBytes)));

			// download progress
			this.pgbProgress.Value = this.CompletedPercentage;

			// cancel
			if (this.pgbProgress.Value > 95)
				this.btnCancel.Enabled = false;

			// time status 
			try {
				// currentTime never moves backwards, so the elapsed time never shrinks if the
				// clock is set back.
				currentTime = DateTime.Now > currentTime ? DateTime.Now : currentTime;

				TimeSpan passTime = currentTime - startTime;
				// The remaining time is extrapolated from the elapsed time: 30 s at 25% gives
				// 30/25*75 = 90 s. At 0% the division by zero is caught below, and the time label
				// keeps its last text.
				long leftTicks = passTime.Ticks / CompletedPercentage * (100 - CompletedPercentage);
				TimeSpan leftTime = new TimeSpan(leftTicks);
				this.lblTime.Text = string.Format(Resources.ProgressTimeFormat, string.Format("{0:f0}", passTime.TotalSeconds), string.Format("{0:f0}", leftTime.TotalSeconds));
			}
			catch {
			}
		}

		private double ConvertBytesToMegabytes(long bytes)
		{
			// Divides twice by 1024 in floating point: 1,048,576 bytes gives 1.0, shown with one
			// decimal by SetProgress.
			return (bytes / 1024f) / 1024f;
		}


		// inner methods

		protected override void Dispose(bool disposing)
		{
			// Pending window messages are pumped before the components are released.
			Application.DoEvents();

			if (disposing && (components != null))
				components.Dispose();

			base.Dispose(disposing);
		}


		#region Windows Form Designer generated code

		private void InitializeComponent ()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ClickOnceInstallDialog));
			this.imgApplogo = new System.Windows.Forms.PictureBox();
			this.lblMessage = new System.Windows.Forms.Label();
			this.lblProgressStatus = new System.Windows.Forms.Label();
			this.pgbProgress = new System.Windows.Forms.ProgressBar();
			this.lblTime = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.imgApplogo)).BeginInit();
			this.SuspendLayout();
			resources.ApplyResources(this.imgApplogo, "imgApplogo");
			this.imgApplogo.Name = "imgApplogo";
			this.imgApplogo.TabStop = false;
			resources.ApplyResources(this.lblMessage, "lblMessage");
			this.lblMessage.Name = "lblMessage";
			resources.ApplyResources(this.lblProgressStatus, "lblProgressStatus");
			this.lblProgressStatus.Name = "lblProgressStatus";
			resources.ApplyResources(this.pgbProgress, "pgbProgress");
			this.pgbProgress.Name = "pgbProgress";
			resources.ApplyResources(this.lblTime, "lblTime");
			this.lblTime.Name = "lblTime";
			resources.ApplyResources(this.btnCancel, "btnCancel");
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			resources.ApplyResources(this, "$this");
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			// With no control box the window has no close button, so the user can only cancel
			// through btnCancel.
			this.ControlBox = false;
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.lblTime);
			this.Controls.Add(this.pgbProgress);
			this.Controls.Add(this.lblProgressStatus);
			this.Controls.Add(this.lblMessage);
			this.Controls.Add(this.imgApplogo);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Name = "ClickOnceInstallDialog";
			this.ShowInTaskbar = false;
			((System.ComponentModel.ISupportInitialize)(this.imgApplogo)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
