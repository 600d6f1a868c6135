using RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoLoader.Properties;
using RALNONO.Ge.ClickOnce.Intranet.Loader;
using System.Drawing;

namespace RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoLoader
{
    /// <summary>
    /// Intranet loader for CREACOMPO II Torso; only supplies the main program, name and icon.
    /// </summary>
    internal class Crea2TorsoLoader : IntranetLoader
    {
        protected override string MainExeName
        {
            get { return "CREACOMPOIITorso.exe"; }
        }

        protected override string ApplicationName
        {
            get { return "CREACOMPO II Torso"; }
        }

        protected override Icon Icon
        {
            get { return Resources.Torso; }
        }
    }
}
