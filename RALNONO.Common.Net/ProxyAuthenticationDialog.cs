/*
 * A fixed-size dialog that asks for a proxy user name and password. Its properties read and write
 * the controls directly. Values set before ShowDialog therefore appear as defaults, and values
 * read afterwards are what the user left. OK and Cancel close the dialog through their
 * DialogResult, and Enter and Esc trigger those two buttons.
 */
namespace RALNONO.Common.Net
{
    using System;
    using System.Drawing;
    using System.Windows.Forms;

    /// <summary>
    /// プロキシサーバーの認証（407）で、ユーザー名とパスワードを尋ねるダイアログ。
    /// </summary>
    public class ProxyAuthenticationDialog : Form
    {
        private PictureBox picGlobe;
        private Label lblMessage;
        private Label lblFailure;
        private Label lblUserName;
        private TextBox txtUserName;
        private Label lblPassword;
        private TextBox txtPassword;
        private CheckBox chkSaveSetting;
        private Button btnOK;
        private Button btnCancel;

        public ProxyAuthenticationDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 設定を保存できるか（保存のチェックボックスが使えるか）。
        /// </summary>
        public bool CanSave
        {
            get
            {
                return this.chkSaveSetting.Enabled;
            }
            set
            {
                // Disabling the check box keeps its Checked state, so SaveSetting can still return
                // true while CanSave is false.
                this.chkSaveSetting.Enabled = value;
            }
        }

        /// <summary>
        /// 設定を保存するか。
        /// </summary>
        public bool SaveSetting
        {
            get
            {
                return this.chkSaveSetting.Checked;
            }
            set
            {
                this.chkSaveSetting.Checked = value;
            }
        }

        public string UserName
        {
            get
            {
                return this.txtUserName.Text;
            }
            set
            {
                this.txtUserName.Text = value;
            }
        }

        public string Password
        {
            get
            {
                // The box masks what is typed with the system password character, but this returns
                // the plain text.
                return this.txtPassword.Text;
            }
            set
            {
                this.txtPassword.Text = value;
            }
        }

        /// <summary>
        /// 前回の認証に失敗したときに表示するメッセージ。
        /// </summary>
        public string FailureMessage
        {
            set
            {
                this.lblFailure.Text = value;
                // A null or empty message hides the red label; any other text shows it above the
                // user name field.
                this.lblFailure.Visible = !string.IsNullOrEmpty(value);
            }
        }

        private void InitializeComponent()
        {
            this.picGlobe = new PictureBox();
            this.lblMessage = new Label();
            this.lblFailure = new Label();
            this.lblUserName = new Label();
            this.txtUserName = new TextBox();
            this.lblPassword = new Label();
            this.txtPassword = new TextBox();
            this.chkSaveSetting = new CheckBox();
            this.btnOK = new Button();
            this.btnCancel = new Button();
            this.SuspendLayout();

            this.picGlobe.Image = RALNONO.Common.Net.Properties.Resources.globe;
            this.picGlobe.Location = new Point(12, 12);
            this.picGlobe.Size = new Size(32, 32);
            this.picGlobe.SizeMode = PictureBoxSizeMode.Zoom;

            this.lblMessage.Location = new Point(56, 12);
            this.lblMessage.Size = new Size(300, 32);
            this.lblMessage.Text = "プロキシサーバーのユーザー名とパスワードを入力してください。";

            this.lblFailure.ForeColor = Color.Red;
            this.lblFailure.Location = new Point(56, 48);
            this.lblFailure.Size = new Size(300, 20);
            this.lblFailure.Visible = false;

            this.lblUserName.Location = new Point(56, 75);
            this.lblUserName.Size = new Size(90, 20);
            this.lblUserName.Text = "ユーザー名:";
            this.txtUserName.Location = new Point(150, 72);
            this.txtUserName.Name = "txtUserName";
            this.txtUserName.Size = new Size(206, 20);
            this.txtUserName.TabIndex = 0;

            this.lblPassword.Location = new Point(56, 103);
            this.lblPassword.Size = new Size(90, 20);
            this.lblPassword.Text = "パスワード:";
            this.txtPassword.Location = new Point(150, 100);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.Size = new Size(206, 20);
            this.txtPassword.TabIndex = 1;
            this.txtPassword.UseSystemPasswordChar = true;

            this.chkSaveSetting.Location = new Point(150, 128);
            this.chkSaveSetting.Name = "chkSaveSetting";
            this.chkSaveSetting.Size = new Size(206, 20);
            this.chkSaveSetting.TabIndex = 2;
            this.chkSaveSetting.Text = "パスワードを保存する";

            this.btnOK.DialogResult = DialogResult.OK;
            this.btnOK.Location = new Point(200, 160);
            this.btnOK.Name = "btnOK";
            this.btnOK.Size = new Size(75, 23);
            this.btnOK.TabIndex = 3;
            this.btnOK.Text = "OK";

            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(281, 160);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(75, 23);
            this.btnCancel.TabIndex = 4;
            this.btnCancel.Text = "キャンセル";

            this.AcceptButton = this.btnOK;
            this.CancelButton = this.btnCancel;
            this.ClientSize = new Size(368, 195);
            this.Controls.AddRange(new Control[] { this.picGlobe, this.lblMessage, this.lblFailure, this.lblUserName, this.txtUserName, this.lblPassword, this.txtPassword, this.chkSaveSetting, this.btnOK, this.btnCancel });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "ProxyAuthenticationDialog";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "プロキシ認証";
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
