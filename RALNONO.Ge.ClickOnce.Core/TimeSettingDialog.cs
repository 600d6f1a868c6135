/*
 * Shows how far the local clock is from a time server and asks Yes or No, with Enter choosing Yes
 * and Escape choosing No.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// 時計のずれを示し、時刻を合わせるか（はい／いいえ）を尋ねるダイアログです。
    /// </summary>
    public class TimeSettingDialog : Form
    {
        private Label lblMessage;
        private Button btnYes;
        private Button btnNo;

        public TimeSettingDialog()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// 時刻サーバーとのずれ（サーバー − このコンピューター）
        /// </summary>
        public TimeSpan Delay
        {
            set
            {
                // Seconds are rounded to whole numbers. For example, a value of -30 seconds reads
                // as 30 seconds ahead of the server, and +12.6 reads as 13 seconds behind.
                this.lblMessage.Text = string.Format(
                    "This computer's clock is {0:0} seconds {1} the time server.\r\nDo you want to set the clock to the server's time?",
                    Math.Abs(value.TotalSeconds), value < TimeSpan.Zero ? "ahead of" : "behind");
            }
        }

        private void InitializeComponent()
        {
            this.lblMessage = new Label();
            this.btnYes = new Button();
            this.btnNo = new Button();
            this.SuspendLayout();

            this.lblMessage.Location = new Point(12, 12);
            this.lblMessage.Name = "lblMessage";
            this.lblMessage.Size = new Size(360, 60);

            this.btnYes.DialogResult = DialogResult.Yes;
            this.btnYes.Location = new Point(216, 80);
            this.btnYes.Name = "btnYes";
            this.btnYes.Size = new Size(75, 23);
            this.btnYes.Text = "Yes";

            this.btnNo.DialogResult = DialogResult.No;
            this.btnNo.Location = new Point(297, 80);
            this.btnNo.Name = "btnNo";
            this.btnNo.Size = new Size(75, 23);
            this.btnNo.Text = "No";

            this.AcceptButton = this.btnYes;
            this.CancelButton = this.btnNo;
            this.ClientSize = new Size(384, 115);
            this.Controls.AddRange(new Control[] { this.lblMessage, this.btnYes, this.btnNo });
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "TimeSettingDialog";
            this.Text = "Time setting";
            this.ResumeLayout(false);
        }
    }
}
