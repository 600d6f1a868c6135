/*
 * Shows a modal dialog with one preselected remove option and returns true only when it is closed
 * with OK.
 */
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Stubs.Rundll32
{
    /// <summary>
    /// The ClickOnce maintenance dialog that ShArpMaintain shows, titled with the application's name:
    /// OK removes the application from this computer.
    /// </summary>
    internal static class MaintenanceDialog
    {
        public static bool Confirm(string product)
        {
            using (var form = new Form { Text = product + " Maintenance", ClientSize = new Size(360, 110), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen })
            {
                var remove = new RadioButton { Text = "Remove the application from this computer.", Checked = true, Location = new Point(12, 12), Size = new Size(336, 24) };
                var ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(192, 72), Size = new Size(75, 23) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(273, 72), Size = new Size(75, 23) };
                form.Controls.AddRange(new Control[] { remove, ok, cancel });
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                return form.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
