/*
 * Keeps a list of files for an incremental update and saves and loads it as a DownloadInfo.xml
 * file. DownloadItem holds one file's target path, hash, size, optional flag, group expression and
 * fetched flag, and reads and writes itself as child elements of a DownloadItem element.
 * DownloadItems adds the new version and manifest URI as root attributes and does the file I/O in
 * SaveInfo and LoadInfo. The same directory holds each fetched file, named by its item ID.
 * MergeDownloaded copies IDs and fetched flags from a saved list by matching target paths, and
 * HashCheck deletes stored files whose SHA-1 no longer matches.
 */
namespace RALNONO.Ge.ClickOnce.Core
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Xml;
    using System.Xml.Schema;
    using System.Xml.Serialization;

    using Microsoft.Build.Tasks.Deployment.ManifestUtilities;
    using System.Security.Cryptography;

    /// <summary>
    /// <para>
    /// ダウンロードアイテムクラス
    /// </para>
    /// </summary>
    public class DownloadItem : IXmlSerializable
    {
        /// <summary>
        /// <para>
        /// アイテムID
        /// </para>
        /// </summary>
        private Guid id = Guid.Empty;

        /// <summary>
        /// <para>
        /// 簡易更新完了フラグ
        /// </para>
        /// </summary>
        private bool downloaded = false;

        /// <summary>
        /// <para>
        /// 配置パス
        /// </para>
        /// </summary>
        private string targetPath = string.Empty;

        /// <summary>
        /// <para>
        /// ハッシュ値
        /// </para>
        /// </summary>
        private string hash = string.Empty;

        /// <summary>
        /// <para>
        /// 任意ファイルかどうか
        /// </para>
        /// </summary>
        private bool isOptional = false;

        /// <summary>
        /// <para>
        /// 更新グループ抽出式
        /// </para>
        /// </summary>
        private string group = string.Empty;

        /// <summary>
        /// <para>
        /// ファイルサイズ
        /// </para>
        /// </summary>
        private long size = 0;

        /// <summary>
        /// <para>
        /// 更新フラグ
        /// </para>
        /// </summary>
        private bool updated = false;

        /// <summary>
        /// <para>
        /// IDプロパティを設定または取得します
        /// </para>
        /// </summary>
        public Guid Id
        {
            get { return this.id; }
            set { this.id = value; }
        }

        /// <summary>
        /// <para>
        /// 簡易更新完了フラグを設定を取得します
        /// </para>
        /// </summary>
        public bool Downloaded
        {
            get { return this.downloaded; }
            set { this.downloaded = value; }
        }

        /// <summary>
        /// <para>
        /// 配置パスを設定を取得します
        /// </para>
        /// </summary>
        public string TargetPath
        {
            get { return this.targetPath; }
            // Null is stored as an empty string, so TargetPath never returns null; MergeDownloaded
            // matches saved and current items by comparing this value with ==.
            set { this.targetPath = value ?? string.Empty; }
        }

        /// <summary>
        /// <para>
        /// ハッシュ値を設定を取得します
        /// </para>
        /// </summary>
        public string Hash
        {
            get { return this.hash; }
            // Null becomes empty; MergeDownloaded compares this text verbatim, with case, against
            // a saved hash, and HashCheck compares it against the Base64 SHA-1 of the stored file.
            set { this.hash = value ?? string.Empty; }
        }

        /// <summary>
        /// <para>
        /// 任意ファイルかどうかを設定を取得します
        /// </para>
        /// </summary>
        public bool IsOptional
        {
            get { return this.isOptional; }
            set { this.isOptional = value; }
        }

        /// <summary>
        /// <para>
        /// 更新グループ抽出式の設定を取得します
        /// </para>
        /// </summary>
        public string Group
        {
            get { return this.group; }
            set { this.group = value ?? string.Empty; }
        }

        /// <summary>
        /// <para>
        /// ファイルサイズの設定を取得します
        /// </para>
        /// </summary>
        public long Size
        {
            get { return this.size; }
            set { this.size = value; }
        }

        /// <summary>
        /// <para>
        /// 更新フラグの設定を取得します
        /// </para>
        /// </summary>
        public bool Updated
        {
            // Not part of the XML: WriteXml never writes it and ReadXml leaves it as it was.
            get { return this.updated; }
            set { this.updated = value; }
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the DownloadItem class
        /// </para>
        /// </summary>
        public DownloadItem()
        {
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the DownloadItem class
        /// </para>
        /// </summary>
        /// <param name="id">アイテムID</param>
        public DownloadItem(Guid id, string targetPath, string hash, bool isOptional, string group, long size)
        {
            // Null strings are turned into empty ones so every string property stays non-null; the
            // constructors that take no ID pass a fresh random GUID here.
            this.id = id;
            this.targetPath = targetPath ?? string.Empty;
            this.hash = hash ?? string.Empty;
            this.isOptional = isOptional;
            this.group = group ?? string.Empty;
            this.size = size;
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the DownloadItem class
        /// </para>
        /// </summary>
        public DownloadItem(string targetPath, string hash, bool isOptional, string group, long size)
            : this(Guid.NewGuid(), targetPath, hash, isOptional, group, size)
        {
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the DownloadItem class
        /// </para>
        /// </summary>
        /// <param name="id">アイテムID</param>
        /// <param name="reference">リファレンス</param>
        public DownloadItem(Guid id, BaseReference reference)
            : this(id, reference.TargetPath, reference.Hash, reference.IsOptional, reference.Group, reference.Size)
        {
        }

        /// <summary>
        /// <para>
        /// Initializes a new instance of the DownloadItem class
        /// </para>
        /// </summary>
        /// <param name="reference">リファレンス</param>
        public DownloadItem(BaseReference reference)
            : this(Guid.NewGuid(), reference)
        {
        }

        /// <summary>
        /// <para>
        /// 初期化を実行します
        /// </para>
        /// </summary>
        private void Initialize()
        {
            // Resets all seven fields that WriteXml writes, so an element missing from the XML
            // falls back to its default instead of keeping an earlier value; Updated is not
            // touched.
            id = Guid.Empty;
            targetPath = string.Empty;
            hash = string.Empty;
            isOptional = false;
            group = string.Empty;
            size = 0;
            downloaded = false;
        }

        /// <summary>
        /// <para>
        /// スキーマのインスタンスを設定する
        /// </para>
        /// </summary>
        /// <returns>null</returns>
        public XmlSchema GetSchema()
        {
            // IXmlSerializable expects null here when no schema is supplied.
            return null;
        }

        /// <summary>
        /// <para>
        /// XMLファイルからオブジェクトをデシリアライズする
        /// </para>
        /// </summary>
        /// <param name="reader">リーダー</param>
        public void ReadXml(XmlReader reader)
        {
            Initialize();

            // The reader is expected to sit on the item's wrapper element, so this first Read
            // steps onto its first child; the loop then runs until the reader ends, so it must be
            // given a reader scoped to one item, like the node reader that DownloadItems passes
            // in.
            bool hasNode = reader.Read();
            while (hasNode)
            {
                // Text, whitespace and end tags are stepped over; once the reader reaches its end,
                // Read returns false and the loop stops.
                if (reader.NodeType != XmlNodeType.Element)
                {
                    hasNode = reader.Read();
                    continue;
                }

                // Each ReadElementContentAsString call consumes the whole element and leaves the
                // reader on the next node, which is why the element branches do not call Read
                // themselves.
                switch (reader.LocalName)
                {
                    case "Id":
                        // The text must be a valid GUID, otherwise the Guid constructor throws and
                        // the load fails.
                        id = new Guid(reader.ReadElementContentAsString());
                        break;

                    case "Reference":
                        // WriteXml never produces a Reference element, so this is a second input
                        // form: its inner XML is parsed on its own, and an AssemblyReference or
                        // FileReference from the manifest utilities library is deserialized from
                        // it.
                        using (var subreader = new StringReader(reader.ReadInnerXml()))
                        {
                            using (var xr = XmlReader.Create(subreader))
                            {
                                BaseReference refer = null;
                                // If several references appear, the last one deserialized is the
                                // one copied.
                                while (xr.Read())
                                {
                                    XmlSerializer serializer = null;
                                    switch (xr.LocalName)
                                    { 
                                        case "AssemblyReference":
                                            serializer = new XmlSerializer(typeof(AssemblyReference));
                                            refer = (AssemblyReference)serializer.Deserialize(xr);
                                            break;

                                        case "FileReference":
                                            serializer = new XmlSerializer(typeof(FileReference));
                                            refer = (FileReference)serializer.Deserialize(xr);
                                            break;
                                    }
                                }
                                // Elements are applied in document order, so a TargetPath, Hash or
                                // similar element that comes later in the same item overwrites
                                // what was copied here.
                                if (refer != null)
                                {
                                    targetPath = refer.TargetPath;
                                    hash = refer.Hash;
                                    isOptional = refer.IsOptional;
                                    group = refer.Group;
                                    size = refer.Size;
                                }
                            }
                        }
                        break;

                    case "Downloaded":
                        // bool.Parse accepts True or False in any case, which matches what
                        // WriteXml writes; any other text throws.
                        downloaded = bool.Parse(reader.ReadElementContentAsString());
                        break;

                    case "TargetPath":
                        targetPath = reader.ReadElementContentAsString();
                        break;

                    case "Hash":
                        hash = reader.ReadElementContentAsString();
                        break;

                    case "IsOptional":
                        isOptional = bool.Parse(reader.ReadElementContentAsString());
                        break;

                    case "Group":
                        group = reader.ReadElementContentAsString();
                        break;

                    case "Size":
                        // long.Parse throws on empty or out-of-range text, so a blank Size element
                        // fails the whole load.
                        size = long.Parse(reader.ReadElementContentAsString());
                        break;

                    default:
                        // 未知の要素は読み飛ばす
                        reader.Skip();
                        break;
                }
            }
        }

        /// <summary>
        /// <para>
        /// XMLファイルにオブジェクトをシリアル化する
        /// </para>
        /// </summary>
        /// <param name="writer">ライター</param>
        public void WriteXml(XmlWriter writer)
        {
            // IDを保存する
            writer.WriteStartElement("Id");
            // Elements are written in a fixed order, but ReadXml matches them by name, so their
            // order does not matter when reading back.
            writer.WriteString(id.ToString());
            writer.WriteEndElement();

            // 簡易更新済フラグを保存する
            writer.WriteStartElement("Downloaded");
            writer.WriteString(downloaded.ToString());
            writer.WriteEndElement();

            // 配置パスを保存する
            writer.WriteStartElement("TargetPath");
            writer.WriteString(targetPath);
            writer.WriteEndElement();

            // ハッシュ値を保存する
            writer.WriteStartElement("Hash");
            writer.WriteString(hash);
            writer.WriteEndElement();
            
            // 任意かどうかを保存する
            writer.WriteStartElement("IsOptional");
            writer.WriteString(isOptional.ToString());
            writer.WriteEndElement();

            // 更新グループ抽出式を保存する
            writer.WriteStartElement("Group");
            writer.WriteString(group);
            writer.WriteEndElement();

            // ファイルサイズを保存する
            writer.WriteStartElement("Size");
            writer.WriteString(size.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// <para>
    /// ダウンロードアイテムコレクションクラス
    /// </para>
    /// </summary>
    public class DownloadItems : List<DownloadItem>, IXmlSerializable
    {
        /// <summary>
        /// <para>
        /// ダウンロード情報ファイル名
        /// </para>
        /// </summary>
        private const string fileName = "DownloadInfo.xml";

        /// <summary>
        /// <para>
        /// マニフェストのURL
        /// </para>
        /// </summary>
        private string manifestUri = string.Empty;

        /// <summary>
        /// <para>
        /// 新バージョン
        /// </para>
        /// </summary>
        private Version newVersion;

        /// <summary>
        /// <para>
        /// マニフェストのURLのプロパティを設定または取得します
        /// </para>
        /// </summary>
        public string ManifestUri
        {
            // Null becomes empty, so WriteXml always has a string for the ManifestUri attribute.
            get { return this.manifestUri; }
            set { this.manifestUri = value ?? string.Empty; }
        }

        /// <summary>
        /// <para>
        /// 新バージョンのプロパティを設定または取得します
        /// </para>
        /// </summary>
        public Version NewVersion
        {
            get { return this.newVersion; }
            // May be null; WriteXml then writes an empty Version attribute, which ReadXml ignores
            // on load.
            set { this.newVersion = value; }
        }

        /// <summary>
        /// <para>
        /// ダウンロード情報ファイルに保存する
        /// </para>
        /// </summary>
        /// <param name="dir">ディレクトリ</param>
        public void SaveInfo(string dir)
        {
            // The info file lives directly in dir, next to the fetched files, which are named by
            // item ID.
            string path = Path.Combine(dir, fileName);

            // ディレクトリが存在しない場合に作成する
            if (!Directory.Exists(dir))
            {
                // A directory created here is marked hidden and excluded from content indexing; a
                // directory that already exists keeps its attributes.
                Directory.CreateDirectory(dir);
                File.SetAttributes(dir, FileAttributes.Hidden | FileAttributes.NotContentIndexed);
            }

            XmlWriterSettings xmlSettings = new XmlWriterSettings();
            xmlSettings.Indent = true;
            xmlSettings.Encoding = System.Text.Encoding.Unicode;
            // FileMode.Create replaces any earlier info file, and FileShare.None keeps other
            // handles off it while it is written.
            using (FileStream fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                // Disposing the writer before the stream flushes the buffered XML into the file.
                using (XmlWriter xmlWriter = XmlWriter.Create(fs, xmlSettings))
                {
                    // ダウンロードアイテムのXMLを作成する
                    WriteXml(xmlWriter);
                }
            }
        }

        /// <summary>
        /// <para>
        /// ダウンロード情報を読み込む
        /// </para>
        /// </summary>
        /// <param name="dir">ディレクトリ</param>
        public void LoadInfo(string dir)
        {
            string path = Path.Combine(dir, fileName);
            // When the info file exists, its items replace the current list, because ReadXml
            // clears the list first.
            if (File.Exists(path))
            {
                // ファイルを開く
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    using (XmlReader xr = XmlReader.Create(fs))
                    {
                        ReadXml(xr);
                    }
                }
            }
            else if (Directory.Exists(dir))
            {
                // 情報ファイルが存在しない場合はディレクトリを削除しておく
                try
                {
                    // A directory with no info file is deleted together with everything in it;
                    // errors are ignored, so this branch never throws.
                    Directory.Delete(dir, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// <para>
        /// 既に更新済みの情報を反映させる
        /// </para>
        /// </summary>
        /// <param name="dir">ディレクトリ</param>
        public void MergeDownloaded(string dir)
        {
            // The saved list is loaded into a separate collection, so this list, which holds the
            // current items, is only changed field by field.
            DownloadItems items = new DownloadItems();

            try
            {
                items.LoadInfo(dir);
            }
            catch
            {
                // If the saved list cannot be read, every current item stays as it is; a missing
                // file gives an empty list, which has the same effect.
                return;
            }

            // マージ対象のアイテムが存在する場合
            if (items != null && items.Count > 0)
            {
                foreach (DownloadItem item in this)
                {
                    // Items are matched by exact, case-sensitive target path; when the saved list
                    // has duplicates, the first one is used.
                    DownloadItem tempItem = items.Find(p => p.TargetPath == item.TargetPath);
                    if (tempItem != null)
                    {
                        // Taking the saved ID keeps the link to the already fetched file, which is
                        // stored in dir under that ID.
                        item.Id = tempItem.Id;
                        item.Downloaded = tempItem.Downloaded;

                        // ファイルが本当に更新されているかどうか
                        string downloadFile = Path.Combine(dir, item.Id.ToString());
                        if (File.Exists(downloadFile))
                        {
                            // ハッシュ値を比較する
                            if (string.Compare(item.Hash, tempItem.Hash, false) != 0)
                            {
                                try
                                {
                                    File.Delete(downloadFile);
                                }
                                catch
                                {
                                }

                                item.Downloaded = false;
                            }
                        }
                        else
                        {
                            // With no stored file the item cannot count as downloaded, whatever
                            // the saved flag said.
                            item.Downloaded = false;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// <para>
        /// 既存ファイルのハッシュのチェック
        /// </para>
        /// </summary>
        /// <param name="dir">ディレクトリ</param>
        public void HashCheck(string dir)
        {
            // An empty list or an empty directory path means there is nothing to check.
            if (this.Count == 0 || string.IsNullOrEmpty(dir))
            {
                return;
            }

            SHA1Managed mgr = new SHA1Managed();
            foreach (DownloadItem item in this)
            {
                // Stored files are named by the item ID in its default hyphenated form, without
                // braces.
                string file = dir + @"\" + item.Id;
                if (File.Exists(file))
                {
                    // Read and delete errors are swallowed, so such a file stays in place and the
                    // loop moves on to the next item.
                    try
                    {
                        // SHA-1 over the whole file gives 20 bytes, which Base64 turns into a
                        // 28-character string; unless it equals the item's Hash exactly, with
                        // case, the file is deleted.
                        byte[] value = mgr.ComputeHash(File.ReadAllBytes(file));
                        string hashString = Convert.ToBase64String(value, 0, value.Length)??string.Empty;
                        if (string.Compare(item.Hash, hashString, false) != 0)
                        {
                            File.Delete(file);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// <para>
        /// スキーマのインスタンスを設定する
        /// </para>
        /// </summary>
        /// <returns>null</returns>
        public XmlSchema GetSchema()
        {
            return null;
        }

        /// <summary>
        /// <para>
        /// XMLファイルからオブジェクトをデシリアライズする
        /// </para>
        /// </summary>
        /// <param name="reader">リーダー</param>
        public void ReadXml(XmlReader reader)
        {
            // コレクションをクリアする
            this.Clear();

            // XML文書を取得する
            XmlDocument doc = new XmlDocument();
            // The whole document is loaded first, so the root attributes and the item elements can
            // be read in two separate passes.
            doc.Load(reader);
            XmlNode root = doc.DocumentElement;

            // ルート要素から情報を取得する
            XmlNodeReader rootReader = new XmlNodeReader(root);
            // This pass walks every node under the root, so a DownloadItems element anywhere in
            // the tree sets the values; NewVersion is replaced only when a non-empty Version
            // attribute is found, and otherwise keeps its previous value.
            while (rootReader.Read())
            {
                // Only the opening tag; the closing one has no attributes.
                if (rootReader.LocalName == "DownloadItems" && rootReader.NodeType == XmlNodeType.Element)
                {
                    // 新バージョンを保存する
                    if (!string.IsNullOrEmpty(rootReader.GetAttribute("Version")))
                    {
                        // The Version constructor throws on malformed text, which fails the load.
                        newVersion = new Version(rootReader.GetAttribute("Version"));
                    }

                    // マイフェストの URL を保存する
                    manifestUri = rootReader.GetAttribute("ManifestUri")??string.Empty;
                }
            }
            rootReader.Close();

            // ルート直下の要素からItemを取得する
            foreach (XmlNode item in root.ChildNodes)
            {
                // Only direct element children of the root are considered; each gets its own node
                // reader, so DownloadItem.ReadXml, which reads to the end of its reader, stops at
                // the end of that one element.
                if (item.NodeType == XmlNodeType.Element)
                {
                    XmlNodeReader itemReader = new XmlNodeReader(item);
                    while (itemReader.Read())
                    {
                        switch (item.LocalName)
                        {
                            case "DownloadItem":
                            {
                                using (var subreader = new StringReader(itemReader.Value))
                                {
                                    using (var xr = XmlReader.Create(subreader))
                                    {
                                        DownloadItem info = new DownloadItem();
                                        // The node reader sits on the DownloadItem element;
                                        // ReadXml reads its children and exhausts the reader,
                                        // which ends the enclosing while loop after one item.
                                        info.ReadXml(itemReader);
                                        this.Add(info);
                                    }
                                }
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// <para>
        /// XMLファイルにオブジェクトをシリアル化する
        /// </para>
        /// </summary>
        /// <param name="writer">ライター</param>
        public void WriteXml(XmlWriter writer)
        {
            writer.WriteStartElement("DownloadItems");
            // A null NewVersion is written as an empty attribute, which ReadXml skips when
            // loading.
            writer.WriteAttributeString("Version", (newVersion != null) ? newVersion.ToString() : string.Empty);
            writer.WriteAttributeString("ManifestUri", manifestUri);

            foreach (DownloadItem info in this)
            {
                // The collection writes the DownloadItem wrapper element and the item writes only
                // its children; ReadXml expects the same shape.
                writer.WriteStartElement("DownloadItem");
                
                // 要素の内容を XML テキスト表現に書き出す
                info.WriteXml(writer);
                
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
