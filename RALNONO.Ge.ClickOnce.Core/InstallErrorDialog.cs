/*
 * A modal Windows Forms error dialog for an install failure. Callers set the application name,
 * message texts and retry visibility before showing it. OnLoad then fills the caption and icon,
 * and the details button toggles the form between two heights. The send-mail checkbox reads and
 * writes the SendMailChecked user setting.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using RALNONO.Ge.ClickOnce.Core.Properties;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// Shown modally, it returns Retry from the continue button and Abort from the quit button as
    /// its DialogResult.
    /// </summary>
    public class InstallErrorDialog : Form
    {
        /// <summary>
        /// Tracks whether the details box is expanded; it starts false, so the first click expands.
        /// </summary>
        private bool detailed;
        private System.ComponentModel.IContainer components;
        private CheckBox chkSendMail;
        private TextBox caption;
        private PictureBox pictureBox;
        private TextBox detail;
        private TextBox lblExplanation;
        private TextBox message;
        private TextBox lblProblem;
        private Button btnDetail;
        private Button btnContinue;
        private Button btnQuit;
        private Control panel;
        /// <summary>
        /// Starts empty so the caption format in OnLoad still succeeds when no name was set.
        /// </summary>
        private string applicationName = string.Empty;

        public InstallErrorDialog()
        {
            this.InitializeComponent();
        }

        #region Overrides
        protected override void OnLoad(EventArgs e)
        {
            SuspendLayout();
            // Any exception from formatting or icon conversion is swallowed, leaving the resource
            // caption and picture in place.
            try
            {
                Height = 300;
                // The resource caption is a format string whose {0} receives the application name,
                // so ApplicationName must be set before the dialog loads.
                caption.Text = string.Format(caption.Text, applicationName);
                pictureBox.Image = new Icon(Icon, 32, 32).ToBitmap();
            }
            catch
            { }
            // Runs after the try block either way, so layout is always resumed.
            ResumeLayout();
            base.OnLoad(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion


        #region Accessors
        public string ApplicationName
        {
            get { return applicationName; }
            set { applicationName = value; }
        }

        /// <summary>
        /// Reads the checkbox itself; setting a different value raises CheckedChanged, which also
        /// writes the user setting.
        /// </summary>
        public bool SendMailReport
        {
            get { return this.chkSendMail.Checked; }
            set { this.chkSendMail.Checked = value; }
        }

        public string Message
        {
            set { message.Text = value; }
        }

        public string Detail
        {
            set { detail.Text = value; }
        }

        public string Explanetion
        {
            set { lblExplanation.Text = value; }
        }

        /// <summary>
        /// Shows the continue button, which closes the dialog with Retry.
        /// </summary>
        public bool CanRetry
        {
            // Hiding the button leaves Abort, from the quit button, as the only close result the
            // dialog sets.
            set { btnContinue.Visible = value; }
        }
        #endregion


        #region Internal Implementation
        /// <summary>
        /// Toggles between the collapsed height of 300 with details hidden and 600 with them shown;
        /// keep these heights in step with OnLoad.
        /// </summary>
        private void btnDetail_Click(object sender, EventArgs e)
        {
            if (detailed)
            {
                detail.Visible = false;
                Height = 300;
                detailed = false;
            }
            else
            {
                detail.Visible = true;
                Height = 600;
                detailed = true;
            }
        }
        #endregion

        private void chkSendMail_CheckedChanged(object sender, EventArgs e)
        {
            // Copies the tick into the user settings so the mail choice is remembered next time.
            Settings.Default.SendMailChecked = this.chkSendMail.Checked;
        }

        /// <summary>
        /// Each control gets its resource values first, and the code-set properties after that
        /// override them; the checkbox is also data-bound to the setting, with updates on each
        /// property change.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(InstallErrorDialog));
            this.chkSendMail = new CheckBox();
            this.caption = new TextBox();
            this.pictureBox = new PictureBox();
            this.detail = new TextBox();
            this.lblExplanation = new TextBox();
            this.message = new TextBox();
            this.lblProblem = new TextBox();
            this.btnDetail = new Button();
            this.btnContinue = new Button();
            this.btnQuit = new Button();
            this.panel = new Control();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // chkSendMail
            // 
            resources.ApplyResources(this.chkSendMail, "chkSendMail");
            this.chkSendMail.Checked = Settings.Default.SendMailChecked;
            this.chkSendMail.CheckState = CheckState.Checked;
            this.chkSendMail.DataBindings.Add(new Binding("Checked", Settings.Default, "SendMailChecked", true, DataSourceUpdateMode.OnPropertyChanged));
            this.chkSendMail.Name = "chkSendMail";
            this.chkSendMail.UseVisualStyleBackColor = true;
            this.chkSendMail.CheckedChanged += new EventHandler(this.chkSendMail_CheckedChanged);
            // 
            // caption
            // 
            resources.ApplyResources(this.caption, "caption");
            this.caption.BackColor = SystemColors.ControlLightLight;
            this.caption.BorderStyle = BorderStyle.None;
            this.caption.CausesValidation = false;
            this.caption.Name = "caption";
            this.caption.ReadOnly = true;
            this.caption.TabStop = false;
            // 
            // pictureBox
            // 
            resources.ApplyResources(this.pictureBox, "pictureBox");
            this.pictureBox.BackColor = SystemColors.ControlLightLight;
            this.pictureBox.Name = "pictureBox";
            this.pictureBox.TabStop = false;
            // 
            // detail
            // 
            resources.ApplyResources(this.detail, "detail");
            this.detail.Name = "detail";
            this.detail.ReadOnly = true;
            // 
            // lblExplanation
            // 
            resources.ApplyResources(this.lblExplanation, "lblExplanation");
            this.lblExplanation.BackColor = SystemColors.Control;
            this.lblExplanation.BorderStyle = BorderStyle.None;
            this.lblExplanation.CausesValidation = false;
            this.lblExplanation.Name = "lblExplanation";
            this.lblExplanation.ReadOnly = true;
            this.lblExplanation.TabStop = false;
            // 
            // message
            // 
            resources.ApplyResources(this.message, "message");
            this.message.BackColor = SystemColors.Control;
            this.message.BorderStyle = BorderStyle.None;
            this.message.CausesValidation = false;
            this.message.Name = "message";
            this.message.ReadOnly = true;
            this.message.TabStop = false;
            // 
            // lblProblem
            // 
            resources.ApplyResources(this.lblProblem, "lblProblem");
            this.lblProblem.BackColor = SystemColors.Control;
            this.lblProblem.BorderStyle = BorderStyle.None;
            this.lblProblem.CausesValidation = false;
            this.lblProblem.Name = "lblProblem";
            this.lblProblem.ReadOnly = true;
            this.lblProblem.TabStop = false;
            // 
            // btnDetail
            // 
            resources.ApplyResources(this.btnDetail, "btnDetail");
            this.btnDetail.Name = "btnDetail";
            this.btnDetail.Click += new EventHandler(this.btnDetail_Click);
            // 
            // btnContinue
            // 
            resources.ApplyResources(this.btnContinue, "btnContinue");
            this.btnContinue.DialogResult = DialogResult.Retry;
            this.btnContinue.Name = "btnContinue";
            // 
            // btnQuit
            // 
            resources.ApplyResources(this.btnQuit, "btnQuit");
            this.btnQuit.DialogResult = DialogResult.Abort;
            this.btnQuit.Name = "btnQuit";
            // 
            // panel
            // 
            resources.ApplyResources(this.panel, "panel");
            this.panel.BackColor = SystemColors.ControlLightLight;
            this.panel.CausesValidation = false;
            this.panel.Name = "panel";
            this.panel.TabStop = false;
            // 
            // InstallErrorDialog
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.Controls.Add(this.chkSendMail);
            this.Controls.Add(this.caption);
            this.Controls.Add(this.pictureBox);
            this.Controls.Add(this.detail);
            this.Controls.Add(this.lblExplanation);
            this.Controls.Add(this.message);
            this.Controls.Add(this.lblProblem);
            this.Controls.Add(this.btnDetail);
            this.Controls.Add(this.btnContinue);
            this.Controls.Add(this.btnQuit);
            this.Controls.Add(this.panel);
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "InstallErrorDialog";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
