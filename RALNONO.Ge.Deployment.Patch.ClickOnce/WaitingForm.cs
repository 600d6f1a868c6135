using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Ge.Deployment.Patch.ClickOnce
{
    /// <summary>
    /// The "please wait" window that Program.Main shows while the patch works. It also owns the
    /// message boxes and the type dialog.
    /// </summary>
    public class WaitingForm : Form
    {
        #region Fields

        private IContainer components;
        private Label lblMessage;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="WaitingForm"/> class.
        /// </summary>
        public WaitingForm()
        {
            InitializeComponent();
        }

        #endregion

        #region Designer

        /// <summary>
        /// Releases the resources used by the form.
        /// </summary>
        /// <param name="disposing">true to release managed resources.</param>
        protected override void Dispose(bool disposing)
        {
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
            this.lblMessage = new Label();
            this.SuspendLayout();

            // lblMessage
            this.lblMessage.Dock = DockStyle.Fill;
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Text = "Please wait...";
            this.lblMessage.TextAlign = ContentAlignment.MiddleCenter;

            // WaitingForm
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(280, 80);
            this.ControlBox = false;
            this.Controls.Add(this.lblMessage);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "WaitingForm";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = Properties.Resources.ProductName;
            this.ResumeLayout(false);
        }

        #endregion
    }
}
