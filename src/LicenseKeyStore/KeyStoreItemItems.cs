/*
 * Holds a list of KeyStoreItem objects that serializes to XML as repeated Item elements, and
 * raises PropertyChanged when the list is replaced. One XmlSerializer for this type is created
 * lazily in a static field and shared by every conversion. Conversions run in layers. Serialize
 * and Deserialize move between the object and an XML string, and SaveToFile and LoadFromFile add
 * file reading and writing around them. The bool-returning overloads wrap those in try/catch, so
 * callers get false, plus the exception in the three-argument form, instead of a throw.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Xml;
using System.Xml.Serialization;


namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    /// <summary>
    /// Marked as an anonymous XML type, so its elements are written into the enclosing element
    /// without a named schema type; the debugger is also kept from stepping into it.
    /// </summary>
    [Serializable()]
    [DebuggerStepThrough()]
    [DesignerCategory("code")]
    [XmlType(AnonymousType = true)]
    public class KeyStoreItemItems : INotifyPropertyChanged {
        
        private List<KeyStoreItem> itemField;

        private static System.Xml.Serialization.XmlSerializer serializer;

        public KeyStoreItemItems() 
        {
            // An empty list from the start, so Item is not null unless null is assigned, including
            // after deserializing XML with no Item elements.
            this.itemField = new List<KeyStoreItem>();
        }

        [XmlElement("Item")]
        public List<KeyStoreItem> Item {
            get {
                return this.itemField;
            }
            // The comparison is by reference. The same list instance is ignored, while any other
            // instance or null replaces the field and notifies with the name Item.
            set {
                if ((this.itemField != null)) 
                {
                    if ((this.itemField.Equals(value) != true)) 
                    {
                        this.itemField = value;
                        this.OnPropertyChanged("Item");
                    }
                }
                else 
                {
                    this.itemField = value;
                    this.OnPropertyChanged("Item");
                }
            }
        }
        
        /// <summary>
        /// Lazily created on first use and reused afterwards by every Serialize and Deserialize
        /// call of this type.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer Serializer {
            get {
                if ((serializer == null)) {
                    serializer = new System.Xml.Serialization.XmlSerializer(typeof(KeyStoreItemItems));
                }
                return serializer;
            }
        }
        
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        
        /// <summary>
        /// Reads the event into a local before testing it, so the null check and the invocation see
        /// the same handler.
        /// </summary>
        public virtual void OnPropertyChanged(string propertyName) {
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if ((handler != null)) {
                handler(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        public virtual string Serialize() {
            StreamReader reader = null;
            MemoryStream memoryStream = null;
            try {
                memoryStream = new MemoryStream();
                Serializer.Serialize(memoryStream, this);
                // Serialize leaves the stream at its end; seeking back to 0 lets the reader return
                // the whole XML text.
                memoryStream.Seek(0,SeekOrigin.Begin);
                reader = new StreamReader(memoryStream);
                return reader.ReadToEnd();
            }
            finally {
                if ((reader != null)) {
                    reader.Dispose();
                }
                if ((memoryStream != null)) 
                {
                    memoryStream.Dispose();
                }
            }
        }

        public static bool Deserialize(string xml, out KeyStoreItemItems obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = Deserialize(xml);
                return true;
            }
            catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }
        
        public static bool Deserialize(string xml, out KeyStoreItemItems obj) { 
            System.Exception exception = null;
            return Deserialize(xml, out obj, out exception);
        }
        
        /// <summary>
        /// Malformed XML or the wrong root element makes the serializer throw, and the StringReader
        /// is disposed either way.
        /// </summary>
        public static KeyStoreItemItems Deserialize(string xml) {
            StringReader stringReader = null;
            try {
                stringReader = new StringReader(xml);
                return ((KeyStoreItemItems)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally {
                if ((stringReader != null)) {
                    stringReader.Dispose();
                }
            }
        }

        public virtual bool SaveToFile(string fileName, out System.Exception exception) {
            exception = null;
            try {
                SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e) {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Writes the serialized text plus a trailing line break, replacing any existing file of
        /// that name.
        /// </summary>
        public virtual void SaveToFile(string fileName) {
            StreamWriter streamWriter = null;
            try {
                string xmlString = Serialize();
                FileInfo xmlFile = new FileInfo(fileName);
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally {
                if ((streamWriter != null)) {
                    streamWriter.Dispose();
                }
            }
        }

        public static bool LoadFromFile(string fileName, out KeyStoreItemItems obj, out System.Exception exception) {
            exception = null;
            obj = null;
            try {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex) {
                exception = ex;
                return false;
            }
        }
        
        public static bool LoadFromFile(string fileName, out KeyStoreItemItems obj) {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        /// <summary>
        /// The file must exist, since it is opened with FileMode.Open. Its whole text is read and
        /// both readers are closed before Deserialize parses it.
        /// </summary>
        public static KeyStoreItemItems LoadFromFile(string fileName) {
            FileStream file = null;
            StreamReader sr = null;
            try {
                file = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                sr = new StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return Deserialize(xmlString);
            }
            finally {
                if ((file != null)) {
                    file.Dispose();
                }
                if ((sr != null)) 
                {
                    sr.Dispose();
                }
            }
        }
    }
}
