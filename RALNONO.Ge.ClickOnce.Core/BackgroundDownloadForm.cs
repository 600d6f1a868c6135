/*
 * Shows download progress in a small window that can also live in the notification area. Callers
 * set the application name and icon, call StartMessage to pop a balloon tip, and then feed
 * SetProgress or SetMessage. The window starts minimized and out of the taskbar. The tray icon's
 * double-click, its balloon click and its menu item restore the window, while the window's button
 * hides it again. Cancel from the window button or the tray menu raises CancelClick and then
 * latches Canceled, which the caller can read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// BackgroundDownload Form
    /// </summary>
    public partial class BackgroundDownloadForm : Form
    {
        public BackgroundDownloadForm()
        {
            InitializeComponent();
        }

        public BackgroundDownloadForm(string applicationName, Icon icon)
        {
            InitializeComponent();
            // InitializeComponent must run first, because both setters write to notifyIcon, and
            // notifyIcon is created there.
            this.ApplicationName = applicationName;
            this.ApplicationIcon = icon;
        }

        #region 차단 이벤트변수 선언 -----------------------------------------

        public event EventHandler CancelClick;

        #endregion

        #region 속성 선언 ----------------------------------------------------

        /// <summary>
        /// 어플리케이션 이름
        /// </summary>
        public string ApplicationName
        {
            set
            {
                // Null is stored as an empty string, so StartMessage never formats null. The same
                // value goes to the window caption and to the tray tooltip.
                applicationName = value ?? string.Empty;

                this.Text = value ?? string.Empty;
                notifyIcon.Text = value ?? string.Empty;
            }
        }
        /// <summary>
        /// 어플리케이션 아이콘
        /// </summary>
        public Icon ApplicationIcon
        {
            set
            {
                this.applicationIcon = value;

                this.Icon = value;
                notifyIcon.Icon = value;
                // A 48×48 copy of the icon is turned into a bitmap for the picture box. The using
                // disposes only that temporary icon; the bitmap from ToBitmap is a separate
                // object. A null icon clears the picture.
                using (Icon picture = value != null ? new Icon(value, 48, 48) : null)
                {
                    pictureBox.Image = picture != null ? picture.ToBitmap() : null;
                }
            }
        }

        /// <summary>
        /// 캔슬 상태를 얻습니다.
        /// </summary>
        public bool Canceled
        {
            get
            {
                return this.canceled;
            }
        }

        #endregion 속성 선언 -------------------------------------------------

        #region 공개 함수 선언 ----------------------------------------------------
        /// <summary>
        /// ShowMessage
        /// </summary>
        public void StartMessage()
        {
            // The resource text is a format string whose {0} receives the stored application name.
            // The balloon is requested for 5000 ms.
            notifyIcon.BalloonTipText = string.Format(Properties.Resources.DownloadStartMessage, applicationName);
            notifyIcon.ShowBalloonTip(5000);
        }

        /// <summary>
        /// SetProgress
        /// </summary>
        public void SetProgress(double percentage)
        {
            // The cast truncates while the label rounds, so 45.7 puts 45 on the bar and shows "46"
            // in the label. A value outside the bar's Minimum..Maximum range makes ProgressBar
            // throw ArgumentOutOfRangeException.
            this.progressBar.Value = (int)percentage;
            this.lblMessage.Text = string.Format(Properties.Resources.DownloadProgressMessage, percentage.ToString("0"));
        }

        /// <summary>
        /// SetMessage.
        /// </summary>
        public void SetMessage(string message)
        {
            this.lblMessage.Text = message;
        }

        #endregion ----------------------------------------------------

        #region 윈도우 이벤트 함수 선언 ----------------------------------------------------

        private void ShowProgress()
        {
            // Restores the window from the minimized state it is created in before showing it.
            this.WindowState = FormWindowState.Normal;
            this.Show();

            // Turning TopMost on and then off brings the window in front of others without keeping
            // it pinned there.
            this.TopMost = true;
            this.TopMost = false;
        }

        private void TsmiShowForm_Click(object sender, EventArgs e)
        {
            ShowProgress();
        }

        private void btnMinumum_Click(object sender, EventArgs e)
        {
            // Only hides the window. The tray icon stays, so the tray handlers can show the window
            // again.
            Hide();
        }

        private void notifyIcon_DoubleClick(object sender, EventArgs e)
        {
            ShowProgress();
        }

        private void buttonCancel_Click(object sender, EventArgs e)
        {
            this.OnCancelClick(e);
        }

        private void tsmCancelDownload_Click(object sender, EventArgs e)
        {
            this.OnCancelClick(e);
        }
        private void notifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            ShowProgress();
        }
        #endregion 윈도우 이벤트 함수 선언 -------------------------------------------------

        #region 이벤트 처리 함수 선언 ----------------------------------------------------

        /// <summary>
        /// Handlers run before canceled is set, so a handler that reads Canceled still sees false.
        /// The flag is never reset, so later clicks only raise the event again.
        /// </summary>
        protected virtual void OnCancelClick(EventArgs e)
        {
            if (this.CancelClick != null)
            {
                this.CancelClick(this, e);
            }

            this.canceled = true;
        }

        #endregion 이벤트 처리 함수 선언 -------------------------------------------------

        #region 컨트롤 Dispose, Init 함수 선언 ----------------------------------------------------


        protected override void Dispose(bool disposing)
        {
            // Pending window messages are processed before the container is disposed. Disposing
            // the container also disposes the tray icon and its menu, which were created with it.
            Application.DoEvents();

            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }


        #endregion 컨트롤 Dispose, Init 함수 선언 -------------------------------------------------
    }

    /// <summary>
    /// Background Downloadform.
    /// </summary>
    public partial class BackgroundDownloadForm
    {
        #region 컨트롤 변수 선언 ----------------------------------------------------

        #region 멤버 변수 선언 ------------------------------------------------------
        /// <summary>
        /// Kept so StartMessage can format the balloon text. The setter never leaves it null.
        /// </summary>
        private string applicationName = string.Empty;
        private Icon applicationIcon;
        /// <summary>
        /// Set only by OnCancelClick, read through Canceled, and never cleared.
        /// </summary>
        private bool canceled = false;
        #endregion 멤버 변수 선언 ---------------------------------------------------

        #region 컨트롤 변수 선언 ----------------------------------------------------

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.NotifyIcon notifyIcon;
        private System.Windows.Forms.Label lblMessage;
        private System.Windows.Forms.PictureBox pictureBox;
        private System.Windows.Forms.ContextMenuStrip contextMenuStrip;
        private System.Windows.Forms.ToolStripMenuItem tsmShowForm;
        private System.Windows.Forms.Button buttinOk;
        private System.Windows.Forms.ProgressBar progressBar;
        private System.Windows.Forms.ToolStripMenuItem tsmCancelDownload;
        private System.Windows.Forms.Button buttonCancel;

        #endregion 컨트롤 변수 선언 -------------------------------------------------

        #endregion 컨트롤 변수 선언 -------------------------------------------------

        #region 컨트롤 초기화 함수 선언 ----------------------------------------------------

        /// <summary>
        /// Creates the controls, applies their layout and text from the form's resources, and wires
        /// the tray, menu and button handlers; buttinOk is bound to the hide handler. The form
        /// starts minimized, with a fixed dialog border, no control box and no taskbar entry, so
        /// until ShowProgress runs it is reachable only through the tray icon.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(BackgroundDownloadForm));
            this.notifyIcon = new System.Windows.Forms.NotifyIcon(this.components);
            this.contextMenuStrip = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.tsmShowForm = new System.Windows.Forms.ToolStripMenuItem();
            this.tsmCancelDownload = new System.Windows.Forms.ToolStripMenuItem();
            this.lblMessage = new System.Windows.Forms.Label();
            this.pictureBox = new System.Windows.Forms.PictureBox();
            this.buttinOk = new System.Windows.Forms.Button();
            this.progressBar = new System.Windows.Forms.ProgressBar();
            this.buttonCancel = new System.Windows.Forms.Button();
            this.contextMenuStrip.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // notifyIcon
            // 
            this.notifyIcon.ContextMenuStrip = this.contextMenuStrip;
            resources.ApplyResources(this.notifyIcon, "notifyIcon");
            this.notifyIcon.BalloonTipClicked += new System.EventHandler(this.notifyIcon_BalloonTipClicked);
            this.notifyIcon.DoubleClick += new System.EventHandler(this.notifyIcon_DoubleClick);
            // 
            // contextMenuStrip
            // 
            resources.ApplyResources(this.contextMenuStrip, "contextMenuStrip");
            this.contextMenuStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.tsmShowForm,
            this.tsmCancelDownload});
            this.contextMenuStrip.Name = "contextMenuStrip";
            // 
            // tsmShowForm
            // 
            this.tsmShowForm.Name = "tsmShowForm";
            resources.ApplyResources(this.tsmShowForm, "tsmShowForm");
            this.tsmShowForm.Click += new System.EventHandler(this.TsmiShowForm_Click);
            // 
            // tsmCancelDownload
            // 
            this.tsmCancelDownload.Name = "tsmCancelDownload";
            resources.ApplyResources(this.tsmCancelDownload, "tsmCancelDownload");
            this.tsmCancelDownload.Click += new System.EventHandler(this.tsmCancelDownload_Click);
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.Name = "lblMessage";
            // 
            // pictureBox
            // 
            resources.ApplyResources(this.pictureBox, "pictureBox");
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.TabStop = false;
            // 
            // buttinOk
            // 
            resources.ApplyResources(this.buttinOk, "buttinOk");
            this.buttinOk.Name = "buttinOk";
            this.buttinOk.UseVisualStyleBackColor = true;
            this.buttinOk.Click += new System.EventHandler(this.btnMinumum_Click);
            // 
            // progressBar
            // 
            resources.ApplyResources(this.progressBar, "progressBar");
            this.progressBar.Name = "progressBar";
            // 
            // buttonCancel
            // 
            resources.ApplyResources(this.buttonCancel, "buttonCancel");
            this.buttonCancel.Name = "buttonCancel";
            this.buttonCancel.UseVisualStyleBackColor = true;
            this.buttonCancel.Click += new System.EventHandler(this.buttonCancel_Click);
            // 
            // BackgroundDownloadForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.buttonCancel);
            this.Controls.Add(this.buttinOk);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "BackgroundDownloadForm";
            this.ShowInTaskbar = false;
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.contextMenuStrip.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion 컨트롤 초기화 함수 선언 -------------------------------------------------
    }
}
