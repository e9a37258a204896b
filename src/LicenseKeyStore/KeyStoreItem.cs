/*
 * Represents one file in the license key store and, for archives, the key and license files found
 * beside it after extraction. Analyse is the entry point: it hashes the file, copies it into a
 * __backup folder and then sorts it by extension. It unpacks .zip or .piz archives and turns each
 * .dsp file next to the archive into a child item checked by file name. Most settable properties
 * raise PropertyChanged when their value changes, and the class round-trips through XmlSerializer
 * as a string or a file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace torneTec.SessionManagerGUI.LicenseKeyStore {
    public class KeyStoreItem : INotifyPropertyChanged {

        private string annotationField;

        private KeyStoreItemFiles filesField;

        private KeyStoreItemItems itemsField;

        private string checksumField;

        private string uuidField;

        private System.DateTime dateField;

        private string fileNameField;

        private string localPathField;

        private string pathField;

        private FileKind kindField;

        private bool validField;

        private bool removedField;
        /// <summary>
        /// Created lazily by the Serializer property and shared by every instance.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer serializer;
        private string zipFileNameField;
        /// <summary>
        /// Used for a newly arrived file: it gets a fresh GUID and the current time, and stays
        /// Unknown and not Valid until Analyse classifies it.
        /// </summary>
        public KeyStoreItem(string fileName, string path, string localPath) {
            this.FileName = fileName;
            this.Path = path;
            this.LocalPath = localPath;
            this.Date = DateTime.Now;
            this.Kind = FileKind.Unknown;
            this.Uuid = Guid.NewGuid().ToString();
            this.Valid = false;
            this.itemsField = new KeyStoreItemItems();
            this.filesField = new KeyStoreItemFiles();
        }
        FileInfo localFullPath = null;
        [XmlIgnore]
        internal FileInfo LocalFullPath {
            get {
                if (localFullPath == null) {
                    localFullPath = new FileInfo(System.IO.Path.Combine(this.LocalPath, this.FileName));
                }
                return localFullPath;
            }
        }
        [XmlIgnore]
        public IList<KeyStoreItem> Children {
            // Returns the Items.Item list itself, so children added during archive analysis show
            // up here.
            get { return Items.Item; }
        }

        /// <summary>
        /// Order matters here. Clearing attributes drops a read-only flag that would stop
        /// ComputeMD5 from opening the file with its default read-write access. The hash and backup
        /// are taken before a .piz file is renamed or any archive is unpacked. Keys.DSP reaches the
        /// .dsp branch because the extension is lower-cased first. Any exception from hashing or
        /// the backup copy leaves the method before Kind is set.
        /// </summary>
        internal void Analyse() {
            LocalFullPath.Attributes = FileAttributes.Normal;
            ComputeMD5();
            CreateBackup();
            switch (LocalFullPath.Extension.ToLower()) {
                case ".zip":
                    this.Kind = FileKind.ZipFile;
                    IsValidInZip(false);
                    break;
                case ".piz":
                    this.Kind = FileKind.PizFile;
                    IsValidInZip(true);
                    break;
                case ".dsp":
                    ChecksAsDspFile(this);
                    break;
                default:
                    this.Kind = FileKind.Unknown;
                    this.Valid = false;
                    break;
            }
            // Runs for every kind of file, including Unknown ones; CreateSubdirectory returns the
            // existing folder if it is already there.
            LocalFullPath.Directory.CreateSubdirectory("info");
        }
        /// <summary>
        /// Create a backup of the file in the '__backup' subdirectory
        /// </summary>
        private void CreateBackup() {
            DirectoryInfo backupInfo = LocalFullPath.Directory.CreateSubdirectory("__backup");
            string backupName = System.IO.Path.Combine(backupInfo.FullName, LocalFullPath.Name);
            // CopyTo is called without the overwrite flag, so a file of the same name already in
            // __backup makes it throw, which ends Analyse at this point.
            LocalFullPath.CopyTo(backupName);
        }

        /// <summary>
        /// Static so it can classify both this item and the children created in IsValidInZip. The
        /// file name decides the kind: only keys.dsp can become a KeyFile and only license.dsp a
        /// RuntimeFile, and each only if its accessor loads it. Any other .dsp name, a load failure
        /// or an exception yields Unknown and not Valid.
        /// </summary>
        private static void ChecksAsDspFile(KeyStoreItem keyStoreItem) {
            try {
                if (IsKeyFileAsDspFile(keyStoreItem)) {
                    keyStoreItem.Kind = FileKind.KeyFile;
                    keyStoreItem.Valid = true;
                } else if (IsRuntimeLicenseFileAsDspFile(keyStoreItem)) {
                    keyStoreItem.Kind = FileKind.RuntimeFile;
                    keyStoreItem.Valid = true;
                } else {
                    keyStoreItem.Kind = FileKind.Unknown;
                    keyStoreItem.Valid = false;
                }
            } catch (Exception ex) {
                UserMessages.MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to analyse dsp file: '{0}'.", keyStoreItem.LocalPath), ex, true);
                keyStoreItem.Kind = FileKind.Unknown;
                keyStoreItem.Valid = false;
            }
        }

        private static bool IsRuntimeLicenseFileAsDspFile(KeyStoreItem keyStoreItem) {
            // Compared after ToLower, so License.DSP also matches.
            if (System.IO.Path.GetFileName(keyStoreItem.LocalFullPath.FullName).ToLower() != "license.dsp") {
                return false;
            }
            FileAccessor.RuntimeLicenseFileAccessor rlfa = new FileAccessor.RuntimeLicenseFileAccessor();
            return rlfa.TryLoad(keyStoreItem.LocalFullPath.FullName);
        }

        private static bool IsKeyFileAsDspFile(KeyStoreItem keyStoreItem) {
            if (System.IO.Path.GetFileName(keyStoreItem.LocalFullPath.FullName).ToLower() != "keys.dsp") {
                return false;
            }
            FileAccessor.InstallationKeyFileAccessor ikfa = new FileAccessor.InstallationKeyFileAccessor();
            return ikfa.TryLoad(keyStoreItem.LocalFullPath.FullName);
        }

        /// <summary>
        /// For a .piz file, the archive is renamed in place to the same base name with .zip, so
        /// keys.piz becomes keys.zip, and that path is kept in ZipFileName. FastZip extracts into
        /// the archive's own folder and restores empty directories, attributes and timestamps. The
        /// null filter takes every entry, and Valid reflects only whether extraction threw.
        /// </summary>
        private void IsValidInZip(bool pizFile) {
            //Zip file selected
            //Eventualy rename to zip
            if (pizFile) {
                ZipFileName = System.IO.Path.GetFileNameWithoutExtension(LocalFullPath.FullName) + ".zip";
                ZipFileName = System.IO.Path.Combine(this.LocalFullPath.Directory.FullName, ZipFileName);
                LocalFullPath.MoveTo(ZipFileName);
            } else {
                ZipFileName = LocalFullPath.FullName;
            }

            try {
                //Extract the archive next to the file
                ICSharpCode.SharpZipLib.Zip.FastZip fz = new ICSharpCode.SharpZipLib.Zip.FastZip();
                fz.CreateEmptyDirectories = true;
                fz.RestoreAttributesOnExtract = true;
                fz.RestoreDateTimeOnExtract = true;
                string filter = null;
                fz.ExtractZip(ZipFileName, LocalFullPath.Directory.FullName, filter);
                this.Valid = true;
            } catch (Exception ex) {
                UserMessages.MessageHandler.Instance.WriteExceptionToLog("Failed to unzip the keystoreitem.", ex, true);
                this.Valid = false;
            }
            // Runs even when extraction failed. It picks up every .dsp file directly in that
            // folder, whether it came from the archive or was already there, and subfolders are
            // not searched. Each becomes a child item sharing this item's Path, checked by name
            // only, without hashing or backup.
            foreach (FileInfo fileInfo in LocalFullPath.Directory.EnumerateFiles("*.dsp")) {
                Files.File.Add(fileInfo.FullName);
                KeyStoreItem newKeyStoreItem = new KeyStoreItem(System.IO.Path.GetFileName(fileInfo.FullName), this.Path, fileInfo.DirectoryName);
                Items.Item.Add(newKeyStoreItem);
                ChecksAsDspFile(newKeyStoreItem);
            }
        }
        /// <summary>
        /// Stores a 32-character lowercase hex MD5 of the file's bytes, two digits per byte, so a
        /// hash byte of 10 is written as 0a.
        /// </summary>
        internal void ComputeMD5() {
            string filePath = LocalFullPath.FullName;
            MD5 md5 = MD5.Create();

            StringBuilder checksumStringBuilder = new StringBuilder();
            using (var fs = File.Open(filePath, FileMode.Open)) {
                byte[] hash = md5.ComputeHash(fs);
                foreach (byte b in hash) {
                    checksumStringBuilder.Append(b.ToString("x2").ToLower());
                }
            }
            this.Checksum = checksumStringBuilder.ToString();
        }



        /// <summary>
        /// Set by IsValidInZip; unlike most other properties, it raises no change notification.
        /// </summary>
        public string ZipFileName {
            get {
                return this.zipFileNameField;
            }
            set {
                this.zipFileNameField = value;
            }
        }

        /// <summary>
        /// Parameterless constructor, which XmlSerializer needs. Unlike the other constructor, it
        /// leaves Uuid null and Date and Kind at their default values.
        /// </summary>
        public KeyStoreItem() {
            this.itemsField = new KeyStoreItemItems();
            this.filesField = new KeyStoreItemFiles();
        }

        public string Annotation {
            get {
                return this.annotationField;
            }
            // Pattern shared by the string and collection properties below. While the field is
            // null, every assignment notifies, even assigning null again. After that, only a value
            // that Equals reports as different notifies.
            set {
                if ((this.annotationField != null)) {
                    if ((this.annotationField.Equals(value) != true)) {
                        this.annotationField = value;
                        this.OnPropertyChanged("Annotation");
                    }
                } else {
                    this.annotationField = value;
                    this.OnPropertyChanged("Annotation");
                }
            }
        }

        public KeyStoreItemFiles Files {
            get {
                return this.filesField;
            }
            set {
                if ((this.filesField != null)) {
                    if ((this.filesField.Equals(value) != true)) {
                        this.filesField = value;
                        this.OnPropertyChanged("Files");
                    }
                } else {
                    this.filesField = value;
                    this.OnPropertyChanged("Files");
                }
            }
        }

        public KeyStoreItemItems Items {
            get {
                return this.itemsField;
            }
            set {
                if ((this.itemsField != null)) {
                    if ((this.itemsField.Equals(value) != true)) {
                        this.itemsField = value;
                        this.OnPropertyChanged("Items");
                    }
                } else {
                    this.itemsField = value;
                    this.OnPropertyChanged("Items");
                }
            }
        }

        public string Checksum {
            get {
                return this.checksumField;
            }
            set {
                if ((this.checksumField != null)) {
                    if ((this.checksumField.Equals(value) != true)) {
                        this.checksumField = value;
                        this.OnPropertyChanged("Checksum");
                    }
                } else {
                    this.checksumField = value;
                    this.OnPropertyChanged("Checksum");
                }
            }
        }

        public string Uuid {
            get {
                return this.uuidField;
            }
            set {
                if ((this.uuidField != null)) {
                    if ((this.uuidField.Equals(value) != true)) {
                        this.uuidField = value;
                        this.OnPropertyChanged("Uuid");
                    }
                } else {
                    this.uuidField = value;
                    this.OnPropertyChanged("Uuid");
                }
            }
        }

        public System.DateTime Date {
            get {
                return this.dateField;
            }
            set {
                // Value-typed properties compare with Equals directly, so assigning the same date
                // again raises no event.
                if ((this.dateField.Equals(value) != true)) {
                    this.dateField = value;
                    this.OnPropertyChanged("Date");
                }
            }
        }

        public string FileName {
            get {
                return this.fileNameField;
            }
            set {
                if ((this.fileNameField != null)) {
                    if ((this.fileNameField.Equals(value) != true)) {
                        this.fileNameField = value;
                        this.OnPropertyChanged("FileName");
                    }
                } else {
                    this.fileNameField = value;
                    this.OnPropertyChanged("FileName");
                }
            }
        }

        public string LocalPath {
            get {
                return this.localPathField;
            }
            set {
                if ((this.localPathField != null)) {
                    if ((this.localPathField.Equals(value) != true)) {
                        this.localPathField = value;
                        this.OnPropertyChanged("LocalPath");
                    }
                } else {
                    this.localPathField = value;
                    this.OnPropertyChanged("LocalPath");
                }
            }
        }

        public string Path {
            get {
                return this.pathField;
            }
            set {
                if ((this.pathField != null)) {
                    if ((this.pathField.Equals(value) != true)) {
                        this.pathField = value;
                        this.OnPropertyChanged("Path");
                    }
                } else {
                    this.pathField = value;
                    this.OnPropertyChanged("Path");
                }
            }
        }

        public FileKind Kind {
            get {
                return this.kindField;
            }
            set {
                if ((this.kindField.Equals(value) != true)) {
                    this.kindField = value;
                    this.OnPropertyChanged("Kind");
                }
            }
        }

        public bool Valid {
            get {
                return this.validField;
            }
            set {
                if ((this.validField.Equals(value) != true)) {
                    this.validField = value;
                    this.OnPropertyChanged("Valid");
                }
            }
        }

        public bool Removed {
            get {
                return this.removedField;
            }
            set {
                if ((this.removedField.Equals(value) != true)) {
                    this.removedField = value;
                    this.OnPropertyChanged("Removed");
                }
            }
        }

        private static System.Xml.Serialization.XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new System.Xml.Serialization.XmlSerializer(typeof(KeyStoreItem));
                }
                return serializer;
            }
        }

        /// <summary>
        /// Serializes current KeyStoreItem object into an XML document
        /// </summary>
        /// <returns>string XML value</returns>
        public virtual string Serialize() {
            // Writes into a memory stream, rewinds it and reads it back as text; without the Seek
            // the reader would start at the end and return an empty string.
            System.IO.StreamReader streamReader = null;
            System.IO.MemoryStream memoryStream = null;
            try {
                memoryStream = new System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                streamReader = new System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            } finally {
                if ((streamReader != null)) {
                    streamReader.Dispose();
                }
                if ((memoryStream != null)) {
                    memoryStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an KeyStoreItem object
        /// </summary>
        /// <param name="exception">output parameter returning the exception, when gets null returns normaly</param>
        /// <param name="obj">Output KeyStoreItem object</param>
        /// <param name="xml">string workflow markup to deserialize</param>
        public static bool Deserialize(string xml, out KeyStoreItem obj, out System.Exception exception) {
            // Outputs are cleared first, so a failure returns false with obj null and the caught
            // exception instead of throwing.
            exception = null;
            obj = null;
            try {
                obj = Deserialize(xml);
                return true;
            } catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Same as the three-argument form, but the exception is discarded.
        /// </summary>
        public static bool Deserialize(string xml, out KeyStoreItem obj) {
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }

        /// <summary>
        /// Throws on malformed XML instead of returning false; the other overloads wrap this one.
        /// </summary>
        public static KeyStoreItem Deserialize(string xml) {
            System.IO.StringReader stringReader = null;
            try {
                stringReader = new System.IO.StringReader(xml);
                return Serializer.Deserialize(System.Xml.XmlReader.Create(stringReader)) as KeyStoreItem;
            } finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Serializes current KeyStoreItem object into file
        /// </summary>
        /// <param name="exception">output parameter returning the exception, when gets null returns normaly</param>
        /// <param name="fileName">full path of outupt xml file</param>
        public virtual bool SaveToFile(string fileName, out System.Exception exception) {
            // Returns false with the exception instead of throwing when writing fails.
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            } catch (System.Exception e) {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// CreateText creates the file or overwrites an existing one, and the serialized XML is
        /// written followed by a line break.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            System.IO.StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            } finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes xml markup from file into an KeyStoreItem object
        /// </summary>
        /// <param name="exception">output parameter returning the exception, when gets null returns normaly</param>
        /// <param name="obj">Output KeyStoreItem object</param>
        /// <param name="fileName">string xml file to load and deserialize</param>
        public static bool LoadFromFile(string fileName, out KeyStoreItem obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = LoadFromFile(fileName);
                return true;
            } catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }

        public static bool LoadFromFile(string fileName, out KeyStoreItem obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        /// <summary>
        /// Reads the whole file into a string and closes it before deserializing, so the file is
        /// already released by then; a missing file throws from the FileStream constructor.
        /// </summary>
        public static KeyStoreItem LoadFromFile(string fileName) {
            System.IO.FileStream file = null;
            System.IO.StreamReader sr = null;
            try {
                file = new System.IO.FileStream(fileName, FileMode.Open, FileAccess.Read);
                sr = new System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            } finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) {
                    sr.Dispose();
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        public virtual void OnPropertyChanged(String propertyName) {
            // Copying the handler to a local keeps a subscriber that detaches on another thread
            // between the null check and the call from causing a null reference.
            var h = PropertyChanged;
            if (h != null) {
                h(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
