using System;

namespace RALNONO.Ge.ClickOnce.WrappedClickOnce
{
    #region SerializableDeployManifestInfo class

    /// <summary>
    /// The Deploy Manifest information.
    /// </summary>
    [Serializable]
    public class SerializableDeployManifestInfo
    {
        /// <summary>
        /// Every string field starts empty and every string setter turns null into empty, so these
        /// properties never return null.
        /// </summary>
        private string product = string.Empty;
        private string entryTargetPath = string.Empty;
        private string entryHash = string.Empty;
        /// <summary>
        /// Stays zero until it is set from a manifest entry point.
        /// </summary>
        private long entrySize = 0;
        /// <summary>
        /// The PublicKeyToken of the assembly
        /// </summary>
        private string publickeyToken = string.Empty;
        /// <summary>
        /// The Culture of the assembly
        /// </summary>
        private string culture = string.Empty;

        /// <summary>
        /// The Processor architecture of the assembly
        /// </summary>
        private string processorArchitecture = string.Empty;

        /// <summary>
        /// The Version of the assembly
        /// </summary>
        private string version = string.Empty;

        /// <summary>
        /// The Name of the product
        /// </summary>
        public string Product
        {
            get
            {
                return this.product;
            }

            set
            {
                // Turning null into empty lets callers compare or concatenate without a null
                // check. The same rule holds for each string property below.
                this.product = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The Target path of the assembly
        /// </summary>
        public string EntryTargetPath
        {
            get
            {
                return this.entryTargetPath;
            }
            set
            {
                this.entryTargetPath = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The Hash of the assembly
        /// </summary>
        public string EntryHash
        {
            get
            {
                return this.entryHash;
            }
            set
            {
                this.entryHash = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The Size of the assembly
        /// </summary>
        public long EntrySize
        {
            get
            {
                return this.entrySize;
            }
            set
            {
                this.entrySize = value;
            }
        }

        /// <summary>
        /// The PublicKeyToken of the assembly
        /// </summary>
        public string Publickeytoken
        {
            get
            {
                return this.publickeyToken;
            }

            set
            {
                this.publickeyToken = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The Culture of the assembly
        /// </summary>
        public string Culture
        {
            get
            {
                return this.culture;
            }

            set
            {
                this.culture = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The Processor architecture of the assembly
        /// </summary>
        public string ProcessorArchitecture
        {
            get
            {
                return this.processorArchitecture;
            }

            set
            {
                this.processorArchitecture = value ?? string.Empty;
            }
        }

        /// <summary>
        /// The Version of the assembly
        /// </summary>
        public string Version
        {
            get
            {
                return this.version;
            }

            set
            {
                this.version = value ?? string.Empty;
            }
        }
    }
    #endregion
}
