/*
 * Shows a fixed dialog that reports the progress of a two-stage install: a first download stage,
 * then a second stage that checks a manifest, downloads package groups and prepares the
 * application. The caller drives it by calling ChangeStep to switch the step labels, their bold
 * styling and the status text. It calls SetProgress, or sets TotalBytes and CompletedBytes, to
 * refresh the bar, the megabyte counts and the time estimate. The step stored by ChangeStep
 * decides whether SetProgress writes the time label. The Cancel button asks for confirmation, then
 * sets Canceled and raises CancelClicked for the caller to act on.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// 下载信息窗口
    /// </summary>
    public class InstallForm : Form
    {
        /// <summary>
        /// 下载步骤
        /// </summary>
        public enum UpdateSteps
        {
            /// <summary>
            /// Step1 values make ChangeStep show the first label in bold and the second in regular;
            /// Step2 values reverse that.
            /// </summary>
            Step1_ClickOncePreparing,//准备下载客户端
            Step1_ClickOnceInstalling,//正在下载
            Step1_ClickOnceInstalled,//下载完成
            Step1_ClickOnceCanceling,//正在取消下载
            
            Step2_AuthenticatePreparing,//验证清单准备中
            Step2_Authenticating,//正在验证清单
            Step2_Authenticated,//验证清单完成

            Step2_GroupInstallPreparing,//分包正在准备中
            Step2_GroupInstalling,//正在下载中
            Step2_GroupInstalled,//分包下载完成
            Step2_GroupCanceling,//正在取消下载

            Step2_ApplicationPreparing,//准备安装中
        }

        /// <summary>
        /// Used as the argument of the step and message format strings, and as the caption of the
        /// cancel confirmation box.
        /// </summary>
        private string applicationName;
        private long totalBytes;
        private long completedBytes;
        /// <summary>
        /// Set to true only in btnCancel_Click, and nothing here resets it.
        /// </summary>
        private bool canceled;
        private UpdateSteps updateStep;
        /// <summary>
        /// startTime is the base for elapsed time. It is reset whenever SetProgress gets zero
        /// completed bytes, and when ChangeStep enters Step2_GroupInstallPreparing.
        /// </summary>
        private DateTime startTime = DateTime.Now;
        /// <summary>
        /// currentTime is only moved forward in SetProgress, so elapsed time never shrinks between
        /// updates.
        /// </summary>
        private DateTime currentTime = DateTime.Now;

        #region 属性定义
        /// <summary>
        /// 获取或设置要更新项目大小
        /// </summary>
        public long TotalBytes
        {
            get { return totalBytes; }
            set
            {
                // Skipping an unchanged value avoids redrawing. Otherwise the setter routes
                // through SetProgress, which also refreshes the labels, the bar and the time
                // estimate.
                if (totalBytes == value)
                {
                    return;
                }

                SetProgress(value, completedBytes);
            }
        }

        /// <summary>
        /// 获取或设置已经更新部分的大小
        /// </summary>
        public long CompletedBytes
        {
            get { return completedBytes; }
            set
            {
                if (completedBytes == value)
                {
                    return;
                }

                SetProgress(totalBytes, value);
            }
        }

        /// <summary>
        /// 获取或设置是否允许用户取消升级
        /// </summary>
        public bool CanCancel
        {
            // Backed directly by the button's Enabled state, which SetProgress and btnCancel_Click
            // also change.
            get { return this.btnCancel.Enabled; }
            set { this.btnCancel.Enabled = value; }
        }

        /// <summary>
        /// 获取升级百分比
        /// </summary>
        public int CompletedPercentage
        {
            get
            {
                // Either count being zero gives 0, so the division below never runs with a zero
                // divisor.
                if (this.completedBytes == 0)
                {
                    return 0;
                }

                if (this.totalBytes == 0)
                {
                    return 0;
                }

                // Integer math truncates. For example, 3,500,000 of 10,000,000 bytes gives
                // 350,000,000 / 10,000,000 = 35.
                return (int)(this.completedBytes * 100 / this.totalBytes);
            }
        }

        /// <summary>
        /// 获取是否用户已经取消升级
        /// </summary>
        public bool Canceled
        {
            get { return canceled; }
        }
        #endregion

        #region 成员方法定义
        /// <summary>
        /// 介绍窗口初始化函数
        /// </summary>
        public InstallForm()
        {
            // This path leaves applicationName null and does not call ChangeStep, so labels keep
            // their designer text until the caller sets a step.
            this.InitializeComponent();
        }

        /// <summary>
        /// 介绍窗口初始化函数
        /// </summary>
        /// <param name="appName"></param>
        /// <param name="appIcon"></param>
        public InstallForm(string appName, Icon appIcon)
        {
            InitializeComponent();
            // Layout is suspended so the text, icon and label changes below are laid out once, at
            // ResumeLayout.
            this.SuspendLayout();

            // Any exception in this block is swallowed, and the remaining assignments after the
            // failing one are skipped.
            try
            {
                this.applicationName = appName;
                this.Text = string.Format(Properties.Resources.InstallFormTitle, appName);
                this.lblMessage.Text = string.Format(Properties.Resources.InstallFormMessage, appName);
                this.ChangeStep(UpdateSteps.Step1_ClickOncePreparing);
                this.lblTime.Text = string.Empty;
                this.Icon = appIcon;
                // Asks the icon for a 48-by-48 image for the logo box, while the form icon keeps
                // the original.
                this.imgApplogo.Image = new Icon(appIcon, 48, 48).ToBitmap();
            }
            catch { }

            this.ResumeLayout();
        }

        /// <summary>
        /// 取消按钮点击
        /// </summary>
        public event EventHandler CancelClicked;

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // The check stops a second confirmation once cancelling has started, because the
            // button is disabled below.
            if (btnCancel.Enabled)
            {
                // Button2 makes "No" the default, so pressing Enter does not cancel by accident.
                // Any answer other than Yes leaves everything unchanged.
                if (MessageBox.Show(this, Properties.Resources.InstallForm_cs_001,
                    applicationName, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                // The button is disabled and the flag set before the event is raised, so handlers
                // that read Canceled see true.
                btnCancel.Enabled = false;
                this.canceled = true;

                if (CancelClicked != null) CancelClicked(this, EventArgs.Empty);
            }
        }

        private double ConvertBytesToMegabytes(long bytes)
        {
            // Float division. For example, 5,242,880 bytes gives 5.0, and SetProgress prints it as
            // "5.0" with one decimal.
            return bytes / 1024f / 1024;
        }

        private void UpdateProgressForm_FormClosing(object sender, FormClosingEventArgs e)
        {

        }

        /// <summary>
        /// 设置升级进度
        /// </summary>
        /// <param name="totalBytes">升级包总体大小</param>
        /// <param name="completedBytes">已经升级部分的大小</param>
        public void SetProgress(long totalBytes, long completedBytes)
        {
            this.totalBytes = totalBytes;
            this.completedBytes = completedBytes;
            // Both sizes are shown in megabytes with one decimal. For example, 3,670,016 of
            // 10,485,760 bytes shows 3.5 and 10.0.
            lblProgressStatus.Text = string.Format(Properties.Resources.InstallFormProgressStatus_Downloading, string.Format("{0:f1}", ConvertBytesToMegabytes(this.completedBytes)), string.Format("{0:f1}", ConvertBytesToMegabytes(this.totalBytes)));
            pgbProgress.Value = CompletedPercentage;

            // Zero completed bytes marks a fresh start, so elapsed time counts from this call.
            if (completedBytes == 0)
            {
                startTime = DateTime.Now;
            }

            // Above 95 percent cancelling is no longer offered. The button is not re-enabled here
            // when the value drops again.
            if (pgbProgress.Value > 95)
            {
                btnCancel.Enabled = false;
            }

            try
            {
                // Keeps the later of now and the stored time, so currentTime only moves forward.
                currentTime = DateTime.Now > currentTime ? DateTime.Now : currentTime;
                TimeSpan spentTimeSpan = this.currentTime - this.startTime;
                // Remaining time is elapsed ticks per percent times the percent still to go. For
                // example, 20 s at 40 percent gives 20 / 40 * 60 = 30 s. At 0 percent the integer
                // division throws, and the empty catch leaves the time label as it was.
                long left = spentTimeSpan.Ticks / this.CompletedPercentage * (100 - this.CompletedPercentage);
                // A nonzero estimate is halved, so the 30 s example is shown as 15 s.
                left = left == 0 ? 0 : left / 2;
                TimeSpan leftTimeSpan = new TimeSpan(left);
                // Only the two downloading steps show the time text. In other steps the bar and
                // byte text still update, but the time label does not.
                switch (this.updateStep)
                {
                    case UpdateSteps.Step1_ClickOnceInstalling:
                    case UpdateSteps.Step2_GroupInstalling:
                        // Both values are printed as whole seconds.
                        lblTime.Text = string.Format(Properties.Resources.ProgressTimeFormat, string.Format("{0:f0}", spentTimeSpan.TotalSeconds), string.Format("{0:f0}", leftTimeSpan.TotalSeconds));
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// 改变升级窗口的显示模式
        /// </summary>
        /// <param name="step">升级过程中的各个步骤</param>
        public void ChangeStep(UpdateSteps step)
        {
            // The current fonts are captured first so each new Font copies the label's family and
            // size and changes only the style.
            Font firstLabelFont = lblStep1.Font;
            Font secondLabelFont = lblStep2.Font;

            try
            {
                // Step2_AuthenticatePreparing has no case, so passing it leaves updateStep and
                // every label as they were.
                switch (step)
                {
                    case UpdateSteps.Step1_ClickOncePreparing:
                        this.updateStep = UpdateSteps.Step1_ClickOncePreparing;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Bold);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_Preparing;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Regular);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Preparing, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Preparing;
                        // Clearing the time label here hides any estimate left from a previous
                        // download.
                        lblTime.Text = "";
                        break;

                    case UpdateSteps.Step1_ClickOnceInstalling:
                        this.updateStep = UpdateSteps.Step1_ClickOnceInstalling;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Bold);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_Downloading;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Regular);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Preparing, this.applicationName);
                        lblProgressStatus.Text = string.Format(Properties.Resources.InstallFormProgressStatus_Downloading, "0", "0");
                        // Zeros are shown until the first SetProgress call fills in real values.
                        lblTime.Text = string.Format(Properties.Resources.ProgressTimeFormat, "0", "0");
                        break;

                    // The canceling and installed steps do not touch lblTime, so the last estimate
                    // stays visible.
                    case UpdateSteps.Step1_ClickOnceCanceling:
                        this.updateStep = UpdateSteps.Step1_ClickOnceCanceling;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Bold);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_Canceling;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Regular);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Preparing, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Canceling;
                        break;

                    case UpdateSteps.Step1_ClickOnceInstalled:
                        this.updateStep = UpdateSteps.Step1_ClickOnceInstalled;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Bold);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Regular);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Preparing, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Downloadeded;
                        break;

                    // From here on, the second label is bold and the first shows the finished
                    // text.
                    case UpdateSteps.Step2_ApplicationPreparing:
                        this.updateStep = UpdateSteps.Step2_ApplicationPreparing;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Preparing, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Preparing;
                        lblTime.Text = "";
                        break;

                    case UpdateSteps.Step2_Authenticating:
                        this.updateStep = UpdateSteps.Step2_Authenticating;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Authenticating, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Preparing;
                        lblTime.Text = "";
                        break;

                    case UpdateSteps.Step2_Authenticated:
                        this.updateStep = UpdateSteps.Step2_Authenticated;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Authenticated, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Preparing;
                        lblTime.Text = "";
                        break;

                    case UpdateSteps.Step2_GroupInstallPreparing:
                        this.updateStep = UpdateSteps.Step2_GroupInstallPreparing;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Authenticated, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Preparing;
                        lblTime.Text = "";
                        // Restarts elapsed time so the group download is not charged with time
                        // spent in earlier steps.
                        startTime = DateTime.Now;
                        break;

                    case UpdateSteps.Step2_GroupInstalling:
                        this.updateStep = UpdateSteps.Step2_GroupInstalling;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Downloading, this.applicationName);
                        lblProgressStatus.Text = string.Format(Properties.Resources.InstallFormProgressStatus_Downloading, "0", "0");
                        lblTime.Text = string.Format(Properties.Resources.ProgressTimeFormat, "0", "0");
                        break;

                    case UpdateSteps.Step2_GroupCanceling:
                        this.updateStep = UpdateSteps.Step2_GroupCanceling;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_Canceling, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Canceling;
                        break;

                    case UpdateSteps.Step2_GroupInstalled:
                        this.updateStep = UpdateSteps.Step2_GroupInstalled;
                        lblStep1.Font = new Font(firstLabelFont, FontStyle.Regular);
                        lblStep1.Text = Properties.Resources.InstallFormStep1_End;
                        lblStep2.Font = new Font(secondLabelFont, FontStyle.Bold);
                        // Once the groups finish, the second label moves on to the
                        // application-preparing text while the status shows download complete.
                        lblStep2.Text = string.Format(Properties.Resources.InstallFormStep2_ApplicationPreparing, this.applicationName);
                        lblProgressStatus.Text = Properties.Resources.InstallFormProgressStatus_Downloadeded;
                        break;
                }
            }
            catch { }
        }

        /// <summary>
        /// 清除资源占用
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            // Pumps pending window messages before the controls are torn down.
            Application.DoEvents();

            // components is only non-null if something was added to it; this InitializeComponent
            // never creates it.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
        #endregion

        #region Windows 窗体设计器生成的代码
        private IContainer components;
        private PictureBox imgApplogo;
        private Label lblProgressStatus;
        private ProgressBar pgbProgress;
        private Label lblStep2;
        private Label lblStep1;
        private Panel pnlMessage;
        private Button btnCancel;
        private Label lblTime;
        private Label lblMessage;

        /// <summary>
        /// Sizes, positions and texts come from the form's resources via ApplyResources. ControlBox
        /// is false, so the title bar has no close button and the Cancel button is the only way to
        /// cancel from the dialog.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(InstallForm));
            this.lblProgressStatus = new Label();
            this.pgbProgress = new ProgressBar();
            this.lblStep2 = new Label();
            this.lblStep1 = new Label();
            this.imgApplogo = new PictureBox();
            this.pnlMessage = new Panel();
            this.lblMessage = new Label();
            this.btnCancel = new Button();
            this.lblTime = new Label();
            ((ISupportInitialize)(this.imgApplogo)).BeginInit();
            this.pnlMessage.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblProgressStatus
            // 
            resources.ApplyResources(this.lblProgressStatus, "lblProgressStatus");
            this.lblProgressStatus.Name = "lblProgressStatus";
            // 
            // pgbProgress
            // 
            resources.ApplyResources(this.pgbProgress, "pgbProgress");
            this.pgbProgress.Name = "pgbProgress";
            // 
            // lblStep2
            // 
            resources.ApplyResources(this.lblStep2, "lblStep2");
            this.lblStep2.Name = "lblStep2";
            // 
            // lblStep1
            // 
            resources.ApplyResources(this.lblStep1, "lblStep1");
            this.lblStep1.Name = "lblStep1";
            // 
            // imgApplogo
            // 
            resources.ApplyResources(this.imgApplogo, "imgApplogo");
            this.imgApplogo.Name = "imgApplogo";
            this.imgApplogo.TabStop = false;
            // 
            // pnlMessage
            // 
            resources.ApplyResources(this.pnlMessage, "pnlMessage");
            this.pnlMessage.BackColor = SystemColors.Window;
            this.pnlMessage.Controls.Add(this.lblMessage);
            this.pnlMessage.Controls.Add(this.imgApplogo);
            this.pnlMessage.Controls.Add(this.lblStep2);
            this.pnlMessage.Controls.Add(this.lblStep1);
            this.pnlMessage.Name = "pnlMessage";
            // 
            // lblMessage
            // 
            resources.ApplyResources(this.lblMessage, "lblMessage");
            this.lblMessage.Name = "lblMessage";
            // 
            // btnCancel
            // 
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // lblTime
            // 
            resources.ApplyResources(this.lblTime, "lblTime");
            this.lblTime.Name = "lblTime";
            // 
            // InstallForm
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ControlBox = false;
            this.Controls.Add(this.lblProgressStatus);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pgbProgress);
            this.Controls.Add(this.lblTime);
            this.Controls.Add(this.pnlMessage);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "InstallForm";
            this.SizeGripStyle = SizeGripStyle.Hide;
            ((ISupportInitialize)(this.imgApplogo)).EndInit();
            this.pnlMessage.ResumeLayout(false);
            this.ResumeLayout(false);
        }
        #endregion
    }
}
