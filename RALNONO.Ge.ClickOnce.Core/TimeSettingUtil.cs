/*
 * Measures how far the local clock is from network time and, if the user agrees, sets the system
 * clock. SyncNtpServer tries NtpClient first and falls back to NictClient.GetDelay. When the gap
 * is large it shows a TimeSettingDialog carrying the measured offset. The SyncNtpResult it returns
 * tells the caller which of these paths was taken.
 */
using RALNONO.Common.Net.Ntp;
using Microsoft.VisualBasic;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace RALNONO.Ge.ClickOnce.Core {
    /// <summary>
    /// 時刻設定に関する機能を提供します。
    /// </summary>
    public static class TimeSettingUtil {
        public enum SyncNtpResult {
            Error,
            Ajusted,
            Necessary,
            NotNecesary
        }

        public static SyncNtpResult SyncNtpServer(Icon icon) {
            TimeSpan delay = TimeSpan.Zero;

            bool useStandardNtp = false;
            try {
                NtpClient client = new NtpClient();
                delay = client.GetNtpData().DifferentTimeSpan;
                useStandardNtp = true;
            } catch { }
            // Any exception from NtpClient is swallowed so the second source can be tried. Error
            // is returned only when both sources fail, and it is returned before any dialog is
            // shown.
            if (!useStandardNtp) {
                try {
                    delay = NictClient.GetDelay();
                } catch {
                    return SyncNtpResult.Error;
                }
            }
            Func<bool> showTimeSyncUi = () => {
                using (TimeSettingDialog dialog = new TimeSettingDialog() {
                    StartPosition = FormStartPosition.CenterScreen,
                    Icon = icon,
                    Delay = delay
                }) {
                    if (dialog.ShowDialog() == DialogResult.Yes) {
                        return true;
                    }
                }
                return false;
            };
            // Example: a delay of -300 seconds has an absolute value of 300, which is over 250, so
            // the dialog appears. A delay of 120 seconds in either direction returns NotNecesary
            // without asking.
            if (Math.Abs(delay.TotalSeconds) > 250) {
                if (showTimeSyncUi() == false) {
                    return SyncNtpResult.Necessary;
                } else {
                    // The offset is added to the current local time. Both the time of day and the
                    // date are then set, so a correction that crosses midnight also changes the
                    // day.
                    DateTime syncTime = DateTime.Now.Add(delay);
                    DateAndTime.TimeOfDay = syncTime;
                    DateAndTime.Today = syncTime;
                    return SyncNtpResult.Ajusted;
                }
            }
            return SyncNtpResult.NotNecesary;
        }
    }
}
