/*
 * Stores an update schedule (a version plus download and update start dates) and converts it to
 * and from a single UpdateDateSetting XML element. Save and Load use UTF-16 files and hand off to
 * WriteXml and ReadXml. UpdateInfo also calls ReadXml directly when it reads a downloaded copy.
 */
using System;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.IO;
using System.Text;

namespace RALNONO.Ge.ClickOnce.Core {
    public class UpdateSetting : IXmlSerializable {
        /// <summary>
        /// DateTime.MinValue marks a date that was never set or that failed to parse, and it
        /// compares earlier than any real date.
        /// </summary>
        DateTime updateStartDate = DateTime.MinValue;
        DateTime downloadStartDate = DateTime.MinValue;
        Version version;

        public DateTime UpdateStartDate { get { return this.updateStartDate; } set { this.updateStartDate = value; } }
        public DateTime DownloadStartDate { get { return this.downloadStartDate; } set { this.downloadStartDate = value; } }
        public Version Version { get { return this.version; } set { this.version = value; } }

        public UpdateSetting() {
        }

        public void Save(string filePath) {
            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.Encoding = Encoding.Unicode;

            using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None))
            using (XmlWriter writer = XmlWriter.Create(stream, settings)) {
                this.WriteXml(writer);
            }
        }

        public void Load(string filePath) {
            // A missing file leaves every field unchanged instead of raising an error.
            if (!File.Exists(filePath)) {
                return;
            }

            using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            using (StreamReader reader = new StreamReader(stream, Encoding.Unicode))
            using (XmlReader xmlReader = XmlReader.Create(reader)) {
                this.ReadXml(xmlReader);
            }
        }

        #region IXmlSerializable メンバ
        public XmlSchema GetSchema() {
            return null;
        }

        public void ReadXml(XmlReader reader) {
            // Fields are reset first so that values from an earlier read never survive a partial
            // one.
            this.version = null;
            this.updateStartDate = DateTime.MinValue;
            this.downloadStartDate = DateTime.MinValue;
            while (reader.Read()) {
                // Only the first UpdateDateSetting element is read. The loop ends there whether or
                // not its dates parse.
                if (reader.NodeType == XmlNodeType.Element && reader.LocalName == "UpdateDateSetting") {
                    try {
                        // A missing or malformed Version attribute makes the Version constructor
                        // throw; that exception is swallowed and version stays null.
                        this.version = new Version(reader.GetAttribute("Version"));
                    } catch { }
                    DateTime dt = DateTime.MinValue;
                    if(DateTime.TryParse(reader.GetAttribute("DownloadStartDate"), out dt)) {
                        this.downloadStartDate = dt;
                    }
                    // DownloadStartDate is kept even when UpdateStartDate fails to parse, which
                    // leaves UpdateStartDate at MinValue.
                    if( ! DateTime.TryParse(reader.GetAttribute("UpdateStartDate"), out dt)) {
                        break;  // fail, so exit.
                    }
                    this.updateStartDate = dt;
                    break;
                }
            }
            // The reader is closed here, so the caller cannot use it afterwards.
            reader.Close();
        }

        public void WriteXml(XmlWriter writer) {
            writer.WriteStartElement("UpdateDateSetting");
            writer.WriteAttributeString("Version", this.version != null ? this.version.ToString() : string.Empty);
            // DateTime.ToString writes in the current culture's format, and ReadXml parses under
            // the current culture. A file round-trips only when the same culture writes and reads
            // it.
            writer.WriteAttributeString("DownloadStartDate", this.downloadStartDate.ToString());
            writer.WriteAttributeString("UpdateStartDate", this.updateStartDate.ToString());
            writer.WriteEndElement();
        }
        #endregion
    }
}
