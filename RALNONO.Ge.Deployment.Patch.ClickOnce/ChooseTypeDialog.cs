/*
 * Modal dialog that asks whether the program runs stand-alone or client-server and, for
 * client-server, which server to use. On load it fills the server combo box from the
 * license-server INI read through HaspUtility. It preselects client-server when any names were
 * found, otherwise stand-alone. Both radio buttons have AutoCheck turned off, so the click
 * handlers set Checked themselves and then call UpdateUI, which enables the server controls and
 * the OK button from the current state. Callers read IsStandAlone and ServerName after the dialog
 * closes.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace RALNONO.Ge.Deployment.Patch.ClickOnce
{
    public class ChooseTypeDialog : Form
    {
        #region Fields

        /// <summary>
        /// Starts false; the first rdoStandAlone_Click only sets it and returns without changing
        /// the selection, so only later clicks switch to stand-alone.
        /// </summary>
        private bool initialized;

        private IContainer components;
        private RadioButton rdoStandAlone;
        private TableLayoutPanel tableLayoutPanel;
        private ComboBox cmbServerName;
        private RadioButton rdoClientServer;
        private Label lblServerName;
        private Button btnCancel;
        private Button btnOK;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ChooseTypeDialog"/> class.
        /// </summary>
        public ChooseTypeDialog()
        {
            InitializeComponent();
        }

        #endregion

        #region Properties

        /// <summary>
        /// Gets a value indicating whether ACT is stand alone version.
        /// </summary>
        internal bool IsStandAlone
        {
            // Because AutoCheck is off, this reflects only what OnLoad and the click handlers
            // assigned.
            get { return rdoStandAlone.Checked; }
        }

        /// <summary>
        /// Gets the RALNONO server name.
        /// </summary>
        internal string ServerName
        {
            // Returns the combo box text, whether selected from the list or typed; in
            // client-server mode OK stays disabled while this is empty.
            get { return cmbServerName.Text; }
        }

        #endregion

        #region Methods

        protected override void OnLoad(EventArgs e)
        {
            // Stays null if reading the INI throws; the exception is only logged, and null is then
            // handled the same as an empty result.
            string[] names = null;
            try
            {
                names = HaspUtility.ReadLicenseServerIni("114771");
            }
            catch (Exception ex)
            {
                Program.WriteLog(ex.Message, ex);
            }

            if (names != null && names.Length > 0)
            {
                // combile server name
                foreach (string name in names)
                {
                    // Skips names the list already holds, so the same server is never listed
                    // twice.
                    if (!cmbServerName.Items.Contains(name))
                    {
                        cmbServerName.Items.Add(name);
                    }
                }

                rdoStandAlone.Checked = false;
                rdoClientServer.Checked = true;
                // The handler is detached so that selecting the first server does not run UpdateUI
                // here; UpdateUI runs once after either branch.
                cmbServerName.TextChanged -= cmbServerName_TextChanged;
                cmbServerName.SelectedIndex = 0;
                cmbServerName.TextChanged += cmbServerName_TextChanged;
            }
            else
            {
                rdoStandAlone.Checked = true;
                rdoClientServer.Checked = false;
            }

            UpdateUI();
            // The base call raises the Load event only after the mode and server list are set.
            base.OnLoad(e);
        }

        private void rdoStandAlone_Click(object sender, EventArgs e)
        {
            if (!initialized)
            {
                initialized = true;
                return;
            }

            // Clicking the already selected option does nothing.
            if (rdoStandAlone.Checked) return;
            rdoStandAlone.Checked = true;
            rdoClientServer.Checked = false;
            this.UpdateUI();
        }

        private void rdoClientServer_Click(object sender, EventArgs e)
        {
            // AutoCheck is off, so this handler is the only place a click turns client-server on
            // and stand-alone off.
            if (rdoClientServer.Checked) return;
            rdoStandAlone.Checked = false;
            rdoClientServer.Checked = true;
            this.UpdateUI();
        }

        private void cmbServerName_TextChanged(object sender, EventArgs e)
        {
            // Re-evaluates the OK button on every edit, e.g. clearing the text disables OK and
            // typing "SRV1" enables it again.
            this.UpdateUI();
        }

        /// <summary>
        /// Updates the UI.
        /// </summary>
        private void UpdateUI()
        {
            // Stand-alone needs no server, so OK is always enabled and the server controls are
            // greyed out.
            if (rdoStandAlone.Checked)
            {
                lblServerName.Enabled = false;
                cmbServerName.Enabled = false;
                btnOK.Enabled = true;
            }
            else if (rdoClientServer.Checked)
            {
                lblServerName.Enabled = true;
                cmbServerName.Enabled = true;

                // OK button
                string name = cmbServerName.Text;
                // In client-server mode OK requires a non-empty server name.
                if (string.IsNullOrEmpty(name))
                {
                    btnOK.Enabled = false;
                }
                else
                {
                    btnOK.Enabled = true;
                }
            }
            else
            {
                // Reached only when neither option is checked; everything is disabled so the
                // dialog cannot be accepted.
                lblServerName.Enabled = false;
                cmbServerName.Enabled = false;
                btnOK.Enabled = false;
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Setting DialogResult closes the modal dialog with OK; Cancel needs no handler
            // because btnCancel carries DialogResult.Cancel itself.
            this.DialogResult = DialogResult.OK;
        }

        #endregion

        #region Designer

        /// <summary>
        /// Releases the resources used by the form.
        /// </summary>
        /// <param name="disposing">true to release managed resources.</param>
        protected override void Dispose(bool disposing)
        {
            // Disposes the container only when called from Dispose rather than from a finalizer,
            // then always lets the base form release its own resources.
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and lays out the controls of the form.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ChooseTypeDialog));
            this.rdoStandAlone = new RadioButton();
            this.rdoClientServer = new RadioButton();
            this.lblServerName = new Label();
            this.cmbServerName = new ComboBox();
            this.tableLayoutPanel = new TableLayoutPanel();
            this.btnCancel = new Button();
            this.btnOK = new Button();
            this.tableLayoutPanel.SuspendLayout();
            this.SuspendLayout();

            // rdoStandAlone
            resources.ApplyResources(this.rdoStandAlone, "rdoStandAlone");
            this.rdoStandAlone.AutoCheck = false;
            this.tableLayoutPanel.SetColumnSpan(this.rdoStandAlone, 2);
            this.rdoStandAlone.Name = "rdoStandAlone";
            this.rdoStandAlone.TabStop = true;
            this.rdoStandAlone.UseVisualStyleBackColor = true;
            this.rdoStandAlone.Click += this.rdoStandAlone_Click;

            // rdoClientServer
            resources.ApplyResources(this.rdoClientServer, "rdoClientServer");
            this.rdoClientServer.AutoCheck = false;
            this.tableLayoutPanel.SetColumnSpan(this.rdoClientServer, 2);
            this.rdoClientServer.Name = "rdoClientServer";
            this.rdoClientServer.TabStop = true;
            this.rdoClientServer.UseVisualStyleBackColor = true;
            this.rdoClientServer.Click += this.rdoClientServer_Click;

            // lblServerName
            resources.ApplyResources(this.lblServerName, "lblServerName");
            this.lblServerName.Name = "lblServerName";

            // cmbServerName
            resources.ApplyResources(this.cmbServerName, "cmbServerName");
            this.cmbServerName.FormattingEnabled = true;
            this.cmbServerName.Name = "cmbServerName";
            this.cmbServerName.TextChanged += this.cmbServerName_TextChanged;

            // tableLayoutPanel
            resources.ApplyResources(this.tableLayoutPanel, "tableLayoutPanel");
            this.tableLayoutPanel.Controls.Add(this.rdoStandAlone, 1, 1);
            this.tableLayoutPanel.Controls.Add(this.cmbServerName, 2, 3);
            this.tableLayoutPanel.Controls.Add(this.rdoClientServer, 1, 2);
            this.tableLayoutPanel.Controls.Add(this.lblServerName, 1, 3);
            this.tableLayoutPanel.Name = "tableLayoutPanel";

            // btnCancel
            resources.ApplyResources(this.btnCancel, "btnCancel");
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.UseVisualStyleBackColor = true;

            // btnOK
            resources.ApplyResources(this.btnOK, "btnOK");
            this.btnOK.Name = "btnOK";
            this.btnOK.UseVisualStyleBackColor = true;
            this.btnOK.Click += this.btnOK_Click;

            // ChooseTypeDialog
            this.AcceptButton = this.btnOK;
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.btnCancel;
            this.Controls.Add(this.tableLayoutPanel);
            this.Controls.Add(this.btnOK);
            this.Controls.Add(this.btnCancel);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ChooseTypeDialog";
            this.tableLayoutPanel.ResumeLayout(false);
            this.tableLayoutPanel.PerformLayout();
            this.ResumeLayout(false);
        }

        #endregion
    }
}
