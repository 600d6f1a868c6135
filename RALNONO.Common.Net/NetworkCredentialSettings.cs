/*
 * Keeps a user name and password in a small XML file, with optional delegates that encrypt the
 * password on Save and decrypt it on Load. Load resets the values before reading, so a missing
 * file leaves them empty and SaveSetting false. Save rewrites the whole file as a settings element
 * holding username and password. CanSave and the FilePath setter may create the file's directory
 * as a side effect.
 */
namespace RALNONO.Common.Net
{
    using System;
    using System.IO;
    using System.Xml;

    public class NetworkCredentialSettings
    {
        /// <summary>
        /// Optional; when null the password is stored and read as plain text.
        /// </summary>
        private Func<string, string> decrypt;
        private Func<string, string> encrypt;
        private string filePath;
        private string password;
        private bool saveSetting;
        private string userName;

        /// <summary>
        /// An empty path disables saving: CanSave is false, and Load and Delete find no file.
        /// </summary>
        public NetworkCredentialSettings()
        {
            this.userName = string.Empty;
            this.password = string.Empty;
            this.filePath = string.Empty;
        }

        public NetworkCredentialSettings(string filePath)
        {
            this.userName = string.Empty;
            this.password = string.Empty;
            this.filePath = filePath ?? string.Empty;
        }

        public NetworkCredentialSettings(string filePath, Func<string, string> encrypt, Func<string, string> decrypt)
            : this(filePath)
        {
            this.encrypt = encrypt;
            this.decrypt = decrypt;
        }

        public void Delete()
        {
            if (File.Exists(this.filePath))
            {
                File.Delete(this.filePath);
            }
        }

        /// <summary>
        /// SaveSetting ends true when either element is found anywhere in the document, since "//"
        /// searches at any depth. XmlResolver is null, so no external resource named in the file is
        /// fetched.
        /// </summary>
        public void Load()
        {
            this.userName = string.Empty;
            this.password = string.Empty;
            this.saveSetting = false;
            if (File.Exists(this.filePath))
            {
                XmlDocument document = new XmlDocument();
                document.XmlResolver = null;
                XmlElement element = null;
                document.Load(this.filePath);
                element = document.SelectSingleNode("//username") as XmlElement;
                if (element != null)
                {
                    this.saveSetting = true;
                    this.userName = element.InnerText;
                }
                element = document.SelectSingleNode("//password") as XmlElement;
                if (element != null)
                {
                    this.saveSetting = true;
                    this.password = (this.decrypt == null) ? element.InnerText : this.decrypt(element.InnerText);
                }
            }
        }

        /// <summary>
        /// The SaveSetting flag itself is not written; Load infers it from the elements being
        /// present. With an empty path document.Save throws, and CanSave is false for that path.
        /// </summary>
        public void Save()
        {
            XmlDocument document = new XmlDocument();
            XmlElement newChild = document.CreateElement("settings");
            document.AppendChild(newChild);
            XmlElement element = null;
            element = document.CreateElement("username");
            element.InnerText = this.userName;
            newChild.AppendChild(element);
            element = document.CreateElement("password");
            // Encrypt is the property over the same field, so the delegate checked is the one
            // called.
            element.InnerText = (this.encrypt == null) ? this.password : this.Encrypt(this.password);
            newChild.AppendChild(element);
            document.Save(this.filePath);
        }

        /// <summary>
        /// Not a pure read: when neither the file nor its directory exists, it tries to create the
        /// directory and reports false only if that throws.
        /// </summary>
        public bool CanSave
        {
            get
            {
                if (this.filePath == string.Empty)
                {
                    return false;
                }
                if (File.Exists(this.filePath))
                {
                    return true;
                }
                // A bare file name resolves against the current directory.
                string directoryName = Path.GetDirectoryName(Path.GetFullPath(this.filePath));
                if (Directory.Exists(directoryName))
                {
                    return true;
                }
                try
                {
                    Directory.CreateDirectory(directoryName);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        public Func<string, string> Decrypt
        {
            get
            {
                return this.decrypt;
            }
            set
            {
                this.decrypt = value;
            }
        }

        public Func<string, string> Encrypt
        {
            get
            {
                return this.encrypt;
            }
            set
            {
                this.encrypt = value;
            }
        }

        public string FilePath
        {
            get
            {
                return this.filePath;
            }
            set
            {
                value = value ?? string.Empty;
                // Compared case-insensitively, so changing only the case of the path keeps the old
                // value. For a new non-empty path whose file is missing, the directory is created
                // first; if that throws, the path is left unchanged.
                if (string.Compare(this.filePath, value, true) != 0)
                {
                    if ((value != string.Empty) && !File.Exists(value))
                    {
                        string directoryName = Path.GetDirectoryName(Path.GetFullPath(value));
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }
                    }
                    this.filePath = value;
                }
            }
        }

        public string Password
        {
            get
            {
                return this.password;
            }
            set
            {
                // Null becomes empty, so Password and UserName never return null.
                this.password = value ?? string.Empty;
            }
        }

        public bool SaveSetting
        {
            get
            {
                return this.saveSetting;
            }
            set
            {
                this.saveSetting = value;
            }
        }

        public string UserName
        {
            get
            {
                return this.userName;
            }
            set
            {
                this.userName = value ?? string.Empty;
            }
        }
    }
}
