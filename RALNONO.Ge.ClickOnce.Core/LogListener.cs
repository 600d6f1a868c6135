/*
 * Sends trace output to the given stream through TextWriterTraceListener, adding nothing to it.
 */
using System.Diagnostics;
using System.IO;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// トレースをログファイルのストリームへ書き出すリスナーです。
    /// </summary>
    public class LogListener : TextWriterTraceListener
    {
        public LogListener(Stream stream)
            : base(stream)
        {
        }
    }
}
