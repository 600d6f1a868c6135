/*
 * Bit flags for an update check's outcome; CheckFailed is zero, meaning no bit set.
 */
using System;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// 更新確認の結果を表すフラグです。
    /// </summary>
    [Flags]
    public enum UpdateCheckFlags
    {
        CheckFailed = 0,
        CheckSuccess = 1,
        NeedUpdate = 2,
        ForceUpdate = 4,
        ExistBackground = 8,
    }
}
