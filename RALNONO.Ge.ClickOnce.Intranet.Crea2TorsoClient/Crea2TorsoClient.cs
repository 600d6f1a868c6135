/*
 * Supplies the settings the IntranetClient base reads for this app: the argument pipe name, the
 * loader and main executable names, the main icon, and the .tm2 file association.
 */
using RALNONO.Ge.ClickOnce.Core;
using RALNONO.Ge.ClickOnce.Intranet.Client;
using RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient.Properties;
using System.Drawing;

namespace RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoClient
{
    class Crea2TorsoClient : IntranetClient
    {
        protected override string ArgumentPipeName
        {
            get { return "CREACOMPOIITorso.dorlatix-ralnono"; }
        }

        protected override void AttachExtention(string appId, string url)
        {
            // Registers the .tm2 extension under CREACOMPOII_TS with the file_Torso.ico icon and a
            // resource description, passing appId and url through unchanged.
            ExtensionSettings.AttachExtension(
                   ".tm2", "CREACOMPOII_TS", RALNONO.Ge.ClickOnce.Core.Properties.Resources.Crea2TorsoClient_cs_001, "file_Torso.ico", appId, url);
        }

        protected override string LoaderExeName
        {
            get { return "CREACOMPOIITorsoLoader.exe"; }
        }

        protected override string MainExeName
        {
            get { return "CREACOMPOIITorso.exe"; }
        }

        protected override Icon MainIcon
        {
            get { return Resources.Torso; }
        }
    }
}
