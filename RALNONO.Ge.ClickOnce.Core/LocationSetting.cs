/*
 * Reads and writes location.xml, which stores the server host name and a stand-alone flag.
 */
using System.Xml.Linq;

namespace RALNONO.Ge.ClickOnce.Core
{
    /// <summary>
    /// 配置元のサーバー（データディレクトリの location.xml）の設定です。
    /// IsStandAlone が true ならサーバーに問い合わせません。
    /// </summary>
    public class LocationSetting
    {
        public LocationSetting()
        {
            this.Host = string.Empty;
        }

        /// <summary>
        /// 配置元のサーバーのホスト名
        /// </summary>
        public string Host { get; set; }

        /// <summary>
        /// スタンドアロンで動作するか
        /// </summary>
        public bool IsStandAlone { get; private set; }

        public static LocationSetting Load(string path)
        {
            var root = XDocument.Load(path).Root;
            // Missing elements fall back to an empty host and false. A non-boolean IsStandAlone
            // text makes the cast throw.
            return new LocationSetting
            {
                Host = (string)root.Element("Host") ?? string.Empty,
                IsStandAlone = (bool?)root.Element("IsStandAlone") ?? false,
            };
        }

        public void Save(string path)
        {
            // Writes the same element names that Load reads, so a saved file loads back to equal
            // values.
            new XDocument(new XElement("LocationSetting", new XElement("Host", this.Host), new XElement("IsStandAlone", this.IsStandAlone))).Save(path);
        }
    }
}
