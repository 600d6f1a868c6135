/*
 * Supplies a ClickOnce intranet setup for one application by overriding the base setup's
 * properties with fixed names, an embedded icon and an install address. The constructor picks the
 * 32-bit or 64-bit deployment manifest from the process pointer size and derives the display name
 * from that address, so both values are fixed once the object is built.
 */
using RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoSetup.Properties;
using RALNONO.Ge.ClickOnce.Intranet.Setup;
using System;
using System.Drawing;
using System.IO;

namespace RALNONO.Ge.ClickOnce.Intranet.Crea2TorsoSetup
{
    internal class Crea2TorsoSetup : IntranetSetup
    {
        #region Private Constants

        private const string InstallUri32 = @"http://clickonce.example/Home/Application/Crea2Torso/CREACOMPO II Torso.application";
        private const string InstallUri64 = @"http://clickonce.example/Home/Application/Crea2Torso/CREACOMPO II Torso(x64).application";

        #endregion

        #region Protected Properties

        protected override string ApplicationName
        {
            get
            {
                return "CREACOMPO II Torso";
            }
        }

        protected override string DisplayName
        {
            get
            {
                return this.displayName;
            }
        }

        protected override Icon Icon
        {
            get
            {
                return Resources.Torso;
            }
        }

        protected override string InstallUri
        {
            get
            {
                return this.installUri;
            }
        }

        protected override string SetupName
        {
            get
            {
                return "CREACOMPO II Torso Setup";
            }
        }

        #endregion

        #region Private Variables

        /// <summary>
        /// Both fields start empty and are assigned only in the constructor, before any property
        /// can be read.
        /// </summary>
        private string displayName = String.Empty;
        private string installUri = String.Empty;

        #endregion

        #region Public Constructors

        public Crea2TorsoSetup()
        {
            // IntPtr.Size is 4 in a 32-bit process and 8 in a 64-bit one, so a 32-bit process on
            // 64-bit Windows still gets the 32-bit manifest.
            if (IntPtr.Size == 4)
            {
                this.installUri = InstallUri32;
            }
            else
            {
                this.installUri = InstallUri64;
            }

            // Drops the path and the ".application" extension, so the 64-bit case yields
            // "CREACOMPO II Torso(x64)".
            this.displayName = Path.GetFileNameWithoutExtension(this.installUri);
        }

        #endregion
    }
}
