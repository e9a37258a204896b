using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// One saved user note for an installation set, identified by UniqueName together with
    /// RootPath. XmlSerializer reads and writes its public properties.
    /// </summary>
    public class InstallationSetUserAnnotation : INotifyPropertyChanged
    {
        /// <summary>
        /// Searched for in the app data folder. Save and load both act only when exactly one file
        /// matches.
        /// </summary>
        private const string UserAnnotationFile = "InstallationSetUserAnnotation.xml";

        private string annotationField;

        private string rootPathField;

        private string uniqueNameField;

        /// <summary>
        /// Built on first use and reused for every serialize and deserialize call of this type.
        /// </summary>
        private static System.Xml.Serialization.XmlSerializer serializer;

        public string Annotation
        {
            get => this.annotationField;
            set
            {
                // PropertyChanged is raised only on a real change, compared ordinally and
                // case-sensitively. While the field is null, every assignment raises it, even
                // assigning null.
                if ((this.annotationField != null))
                {
                    if ((this.annotationField.Equals(value) != true))
                    {
                        this.annotationField = value;
                        this.OnPropertyChanged("Annotation");
                    }
                }
                else
                {
                    this.annotationField = value;
                    this.OnPropertyChanged("Annotation");
                }
            }
        }

        public string RootPath
        {
            get => this.rootPathField;
            set
            {
                // Same change check as Annotation.
                if ((this.rootPathField != null))
                {
                    if ((this.rootPathField.Equals(value) != true))
                    {
                        this.rootPathField = value;
                        this.OnPropertyChanged("RootPath");
                    }
                }
                else
                {
                    this.rootPathField = value;
                    this.OnPropertyChanged("RootPath");
                }
            }
        }

        public string UniqueName
        {
            get => this.uniqueNameField;
            set
            {
                // Same change check as Annotation.
                if ((this.uniqueNameField != null))
                {
                    if ((this.uniqueNameField.Equals(value) != true))
                    {
                        this.uniqueNameField = value;
                        this.OnPropertyChanged("UniqueName");
                    }
                }
                else
                {
                    this.uniqueNameField = value;
                    this.OnPropertyChanged("UniqueName");
                }
            }
        }

        private static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {
                if ((InstallationSetUserAnnotation.serializer == null))
                {
                    InstallationSetUserAnnotation.serializer = new System.Xml.Serialization.XmlSerializer(typeof(InstallationSetUserAnnotation));
                }
                return InstallationSetUserAnnotation.serializer;
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        public virtual void OnPropertyChanged(string propertyName)
        {
            // The handler is copied first, so an unsubscribe between the null check and the call
            // cannot leave a null delegate to invoke.
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if ((handler != null))
            {
                handler(this,
                        new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Serializes current InstallationSetUserAnnotation object into an XML document.
        /// </summary>
        /// <returns>string XML value.</returns>
        public virtual string Serialize()
        {
            System.IO.StreamReader streamReader = null;
            System.IO.MemoryStream memoryStream = null;
            try
            {
                memoryStream = new System.IO.MemoryStream();
                Serializer.Serialize(memoryStream, this);
                // The serializer leaves the position at the end. Without rewinding, ReadToEnd
                // would return an empty string.
                _ = memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                streamReader = new System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }

                if ((memoryStream != null))
                {
                    memoryStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an InstallationSetUserAnnotation object.
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotation object.</param>
        /// <param name="exception">output Exception value if deserialize failed.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool Deserialize(string xml, out InstallationSetUserAnnotation obj, out System.Exception exception)
        {
            // Both outputs are set before the attempt, so on failure obj is null and exception
            // holds the cause.
            exception = null;
            obj = null;
            try
            {
                obj = Deserialize(xml);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an InstallationSetUserAnnotation object.
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotation object.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool Deserialize(string xml, out InstallationSetUserAnnotation obj)
        {
            System.Exception exception = null;
            // The exception is dropped, and callers see only the success flag.
            return Deserialize(xml, out obj, out exception);
        }

        /// <summary>
        /// Deserializes workflow markup into an InstallationSetUserAnnotation object.
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize.</param>
        /// <returns>Output InstallationSetUserAnnotation object.</returns>
        public static InstallationSetUserAnnotation Deserialize(string xml)
        {
            System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new System.IO.StringReader(xml);
                // A null xml throws from the StringReader constructor. XML that does not fit this
                // type throws InvalidOperationException from the serializer.
                return ((InstallationSetUserAnnotation)(Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Serializes current InstallationSetUserAnnotation object into file.
        /// </summary>
        /// <param name="fileName">full path of outupt xml file.</param>
        /// <param name="exception">output Exception value if failed.</param>
        /// <returns>true if can serialize and save into file; otherwise, false.</returns>
        public virtual bool SaveToFile(string fileName, out System.Exception exception)
        {
            exception = null;
            try
            {
                this.SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Serializes current InstallationSetUserAnnotation object into file.
        /// </summary>
        /// <param name="fileName">full path of outupt xml file.</param>
        public virtual void SaveToFile(string fileName)
        {
            System.IO.StreamWriter streamWriter = null;
            try
            {
                string xmlString = this.Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                // CreateText creates the file or overwrites an existing one. WriteLine adds a line
                // break after the XML.
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                // The Dispose in finally repeats this Close without effect. It only matters when
                // WriteLine throws. If Serialize throws, the writer is still null and no file is
                // touched.
                streamWriter.Close();
            }
            finally
            {
                if ((streamWriter != null))
                {
                    streamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotation object.
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotation object.</param>
        /// <param name="exception">output Exception value if deserialize failed.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotation obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotation object.
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotation object.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotation obj)
        {
            System.Exception exception = null;
            return LoadFromFile(fileName, out obj, out exception);
        }

        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotation object.
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize.</param>
        /// <returns>Output InstallationSetUserAnnotation object.</returns>
        public static InstallationSetUserAnnotation LoadFromFile(string fileName)
        {
            System.IO.FileStream file = null;
            System.IO.StreamReader sr = null;
            try
            {
                // FileMode.Open throws when the file does not exist. The bool overloads turn that
                // into false.
                file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                sr = new System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                // The whole file is read and closed before parsing, so parsing errors do not keep
                // the file open.
                sr.Close();
                file.Close();
                return InstallationSetUserAnnotation.Deserialize(xmlString);
            }
            finally
            {
                if ((file != null))
                {
                    file.Dispose();
                }

                if ((sr != null))
                {
                    sr.Dispose();
                }
            }
        }

        /// <summary>
        /// Cached result of the precondition check. It stays null until the first check, and every
        /// later check overwrites it. Save and Load start the check only while it is still null.
        /// </summary>
        private static bool? verifyPreconditionsForUserAnnotations = null;
        /// <remarks>
        /// This method does ensure specific preconditions are met. 
        /// The preconditions may change as we go.
        /// This also removes the read-only attribute an writes a dummy file that we do not have
        /// to rely on filesystem permissions, which were partially buggy:
        /// Denying all file system permissions yielded to never failing write of the annotation
        /// file.
        /// </remarks>
        internal static bool VerifyPreconditionsForUserAnnotations()
        {
            // Result is false, with a log entry, when the app data path is unavailable, the probe
            // file cannot be written, or any file operation fails. The result is stored in the
            // cache on every path.
            bool retValue = true;
            DirectoryInfo diAppData = null;
            if (ApplicationState.Instance.TryGetAppDataPath(out diAppData))
            {
                // preconditions
                try
                {
                    // The constant has no wildcards, so the search pattern matches at most this
                    // one file name.
                    var files = diAppData.GetFiles(InstallationSetUserAnnotation.UserAnnotationFile);
                    if (files.Length == 0)
                    {
                        // No annotation file yet, so writing is tested by creating and deleting a
                        // throwaway file in the same folder. An existing file with this name would
                        // be overwritten and then deleted.
                        var tmpFile = new FileInfo(diAppData.FullName + "\\somefile.txt");
                        try
                        {
                            using (var fs = tmpFile.Create())
                            {
                                fs.Close();
                                fs.Dispose();
                            }
                            tmpFile.Delete();
                        }
                        catch (Exception ex)
                        {
                            retValue = false;
                            MessageHandler.Instance.WriteExceptionToLog("Failed creating dummy user annotations file.", ex, true);
                        }
                    }
                    else if (files.Length == 1)
                    {
                        // try remove read-only attribute
                        InstallationSetUserAnnotations anns = null;
                        // The file already exists, so it is loaded, its attributes are cleared and
                        // it is written back. If loading fails, nothing is changed and the result
                        // stays true. A failing write reaches the outer catch and makes the result
                        // false.
                        if (InstallationSetUserAnnotations.LoadFromFile(files[0].FullName, out anns))
                        {
                            // Must come before SaveToFile, because CreateText cannot open a
                            // read-only file.
                            files[0].Attributes = FileAttributes.Normal;
                            anns.SaveToFile(files[0].FullName);
                        }
                    }
                }
                catch (Exception ex)
                {
                    retValue = false;
                    MessageHandler.Instance.WriteExceptionToLog("Failed creating user annotations file.", ex, true);
                }
            }
            else
            {
                retValue = false;
                MessageHandler.Instance.WriteToLog("Failed saving user annotations.", true);
            }

            // Later calls to Save and Load read this value instead of checking again.
            verifyPreconditionsForUserAnnotations = retValue;
            return retValue;
        }

        /// <summary>
        /// Rewrites the annotation file from the whole collection. Nothing is written when the
        /// check failed. Errors are logged, never thrown.
        /// </summary>
        internal static void SaveUserAnnotations(ObservableCollection<InstallationSetInfo> installationSetInfos)
        {
            // Make sure preconditions are checked for.
            if (verifyPreconditionsForUserAnnotations.HasValue == false)
            {
                // The outcome is read from the cached field below, not from this return value.
                VerifyPreconditionsForUserAnnotations();
            }

            // preconditions
            if (verifyPreconditionsForUserAnnotations.HasValue && verifyPreconditionsForUserAnnotations.Value == true)
            {
                // Everything looks fine, save the file.
                DirectoryInfo diAppData = null;
                if (ApplicationState.Instance.TryGetAppDataPath(out diAppData))
                {
                    // file and content
                    try
                    {
                        var files = diAppData.GetFiles(InstallationSetUserAnnotation.UserAnnotationFile);
                        if (files.Length == 1)
                        {
                            // remove read-only
                            files[0].Attributes = FileAttributes.Normal;
                            // From here until SaveToFile completes, no annotation file exists. An
                            // exception in between leaves the folder without one.
                            files[0].Delete();
                        }
                        // serialize            
                        var docu = new InstallationSetUserAnnotations();
                        foreach (InstallationSetInfo instSet in installationSetInfos)
                        {
                            // Every set is written, even with a null or empty annotation.
                            // DisplayName and RootDirectory become the UniqueName and RootPath
                            // pair that loading matches on.
                            InstallationSetUserAnnotation iu = new InstallationSetUserAnnotation
                            {
                                Annotation = instSet.Annotation,
                                RootPath = instSet.RootDirectory,
                                UniqueName = instSet.DisplayName
                            };
                            docu.InstallationSetUserAnnotation.Add(iu);
                        }

                        // save to fresh file
                        docu.SaveToFile(Path.Combine(diAppData.FullName, InstallationSetUserAnnotation.UserAnnotationFile));
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed saving user annotations file.", ex, true);
                    }
                }
                else
                {
                    MessageHandler.Instance.WriteToLog("Failed saving user annotations below appdata.", true);
                }
            }
        }

        /// <summary>
        /// Copies stored annotations onto the matching sets. Sets without a match keep their
        /// current annotation. Loading runs even when the check failed.
        /// </summary>
        internal static void LoadUserAnnotations(ObservableCollection<InstallationSetInfo> installationSetInfos)
        {
            // Make sure preconditions are checked for.
            if (verifyPreconditionsForUserAnnotations.HasValue == false)
            {
                VerifyPreconditionsForUserAnnotations();
            }

            DirectoryInfo diAppData = null;
            if (ApplicationState.Instance.TryGetAppDataPath(out diAppData))
            {
                // file and content
                try
                {
                    var files = diAppData.GetFiles(InstallationSetUserAnnotation.UserAnnotationFile);
                    // With no file, nothing is loaded. A file that cannot be parsed is skipped
                    // without a log entry, because the bool overload hides the exception.
                    if (files.Length == 1)
                    {
                        InstallationSetUserAnnotations obj = null;
                        if (InstallationSetUserAnnotations.LoadFromFile(files[0].FullName, out obj))
                        {
                            foreach (InstallationSetInfo iset in installationSetInfos)
                            {
                                foreach (InstallationSetUserAnnotation iannotation in obj.InstallationSetUserAnnotation)
                                {
                                    // A record matches only when both name and root directory
                                    // agree, ignoring case. If several records match one set, the
                                    // last one wins. A null DisplayName or RootDirectory on a set
                                    // throws, and the catch then skips all remaining sets.
                                    if (iset.DisplayName.Equals(iannotation.UniqueName, StringComparison.InvariantCultureIgnoreCase)
                                        && iset.RootDirectory.Equals(iannotation.RootPath, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        iset.Annotation = iannotation.Annotation;
                                        // Value is never null here, since
                                        // VerifyPreconditionsForUserAnnotations assigns the cache
                                        // on every path. Only matched sets get the read-only flag.
                                        iset.IsAnnotationReadOnly = !(verifyPreconditionsForUserAnnotations.Value);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed loading user annotations file.", ex, true);
                }
            }
            else
            {
                MessageHandler.Instance.WriteToLog("Failed saving user annotations.", true);
            }
        }
    }

    /// <summary>
    /// Root document of the annotation file. It holds one InstallationSetUserAnnotation entry per
    /// installation set.
    /// </summary>
    public class InstallationSetUserAnnotations : INotifyPropertyChanged
    {
        private System.Collections.Generic.List<InstallationSetUserAnnotation> installationSetUserAnnotationField;

        private static System.Xml.Serialization.XmlSerializer serializer;

        public InstallationSetUserAnnotations()
        {
            // Created here, so a new document accepts Add right away and serializes as empty.
            this.installationSetUserAnnotationField = new System.Collections.Generic.List<InstallationSetUserAnnotation>();
        }

        public System.Collections.Generic.List<InstallationSetUserAnnotation> InstallationSetUserAnnotation
        {
            get => this.installationSetUserAnnotationField;
            set
            {
                if ((this.installationSetUserAnnotationField != null))
                {
                    // List.Equals compares references, so a different list with the same items
                    // still counts as a change.
                    if ((this.installationSetUserAnnotationField.Equals(value) != true))
                    {
                        this.installationSetUserAnnotationField = value;
                        this.OnPropertyChanged("InstallationSetUserAnnotation");
                    }
                }
                else
                {
                    this.installationSetUserAnnotationField = value;
                    this.OnPropertyChanged("InstallationSetUserAnnotation");
                }
            }
        }

        private static System.Xml.Serialization.XmlSerializer Serializer
        {
            get
            {
                if ((InstallationSetUserAnnotations.serializer == null))
                {
                    InstallationSetUserAnnotations.serializer = new System.Xml.Serialization.XmlSerializer(typeof(InstallationSetUserAnnotations));
                }
                return InstallationSetUserAnnotations.serializer;
            }
        }

        /// <summary>
        /// Occurs when a property value changes.
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises the PropertyChanged event.
        /// </summary>
        /// <param name="propertyName">The name of the changed property.</param>
        public virtual void OnPropertyChanged(string propertyName)
        {
            System.ComponentModel.PropertyChangedEventHandler handler = this.PropertyChanged;
            if ((handler != null))
            {
                handler(this,
                        new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Serializes current InstallationSetUserAnnotations object into an XML document.
        /// </summary>
        /// <returns>string XML value.</returns>
        public virtual string Serialize()
        {
            System.IO.StreamReader streamReader = null;
            System.IO.MemoryStream memoryStream = null;
            try
            {
                memoryStream = new System.IO.MemoryStream();
                // Same serialize, load and save pattern as InstallationSetUserAnnotation,
                // including the rewind before reading.
                InstallationSetUserAnnotations.Serializer.Serialize(memoryStream, this);
                _ = memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
                streamReader = new System.IO.StreamReader(memoryStream);
                return streamReader.ReadToEnd();
            }
            finally
            {
                if ((streamReader != null))
                {
                    streamReader.Dispose();
                }

                if ((memoryStream != null))
                {
                    memoryStream.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an InstallationSetUserAnnotations object.
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotations object.</param>
        /// <param name="exception">output Exception value if deserialize failed.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool Deserialize(string xml, out InstallationSetUserAnnotations obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = InstallationSetUserAnnotations.Deserialize(xml);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Deserializes workflow markup into an InstallationSetUserAnnotations object.
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotations object.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool Deserialize(string xml, out InstallationSetUserAnnotations obj)
        {
            System.Exception exception = null;
            return InstallationSetUserAnnotations.Deserialize(xml, out obj, out exception);
        }

        /// <summary>
        /// Deserializes workflow markup into an InstallationSetUserAnnotations object.
        /// </summary>
        /// <param name="xml">string workflow markup to deserialize.</param>
        /// <returns>Output InstallationSetUserAnnotations object.</returns>
        public static InstallationSetUserAnnotations Deserialize(string xml)
        {
            System.IO.StringReader stringReader = null;
            try
            {
                stringReader = new System.IO.StringReader(xml);
                return ((InstallationSetUserAnnotations)(InstallationSetUserAnnotations.Serializer.Deserialize(XmlReader.Create(stringReader))));
            }
            finally
            {
                if ((stringReader != null))
                {
                    stringReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Serializes current InstallationSetUserAnnotations object into file.
        /// </summary>
        /// <param name="fileName">full path of outupt xml file.</param>
        /// <param name="exception">output Exception value if failed.</param>
        /// <returns>true if can serialize and save into file; otherwise, false.</returns>
        public virtual bool SaveToFile(string fileName, out System.Exception exception)
        {
            exception = null;
            try
            {
                this.SaveToFile(fileName);
                return true;
            }
            catch (System.Exception e)
            {
                exception = e;
                return false;
            }
        }

        /// <summary>
        /// Serializes current InstallationSetUserAnnotations object into file.
        /// </summary>
        /// <param name="fileName">full path of outupt xml file.</param>
        public virtual void SaveToFile(string fileName)
        {
            System.IO.StreamWriter streamWriter = null;
            try
            {
                string xmlString = this.Serialize();
                System.IO.FileInfo xmlFile = new System.IO.FileInfo(fileName);
                // Overwrites an existing file. SaveUserAnnotations deletes it first, and the
                // precondition check clears read-only first, because a read-only file makes this
                // throw.
                streamWriter = xmlFile.CreateText();
                streamWriter.WriteLine(xmlString);
                streamWriter.Close();
            }
            finally
            {
                if ((streamWriter != null))
                {
                    streamWriter.Dispose();
                }
            }
        }

        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotations object.
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotations object.</param>
        /// <param name="exception">output Exception value if deserialize failed.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotations obj, out System.Exception exception)
        {
            exception = null;
            obj = null;
            try
            {
                obj = InstallationSetUserAnnotations.LoadFromFile(fileName);
                return true;
            }
            catch (System.Exception ex)
            {
                exception = ex;
                return false;
            }
        }

        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotations object.
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize.</param>
        /// <param name="obj">Output InstallationSetUserAnnotations object.</param>
        /// <returns>true if this XmlSerializer can deserialize the object; otherwise, false.</returns>
        public static bool LoadFromFile(string fileName, out InstallationSetUserAnnotations obj)
        {
            System.Exception exception = null;
            return InstallationSetUserAnnotations.LoadFromFile(fileName, out obj, out exception);
        }

        /// <summary>
        /// Deserializes xml markup from file into an InstallationSetUserAnnotations object.
        /// </summary>
        /// <param name="fileName">string xml file to load and deserialize.</param>
        /// <returns>Output InstallationSetUserAnnotations object.</returns>
        public static InstallationSetUserAnnotations LoadFromFile(string fileName)
        {
            System.IO.FileStream file = null;
            System.IO.StreamReader sr = null;
            try
            {
                // A missing file throws here. The bool LoadFromFile overloads turn that into
                // false.
                file = new System.IO.FileStream(fileName, System.IO.FileMode.Open, System.IO.FileAccess.Read);
                sr = new System.IO.StreamReader(file);
                string xmlString = sr.ReadToEnd();
                sr.Close();
                file.Close();
                return InstallationSetUserAnnotations.Deserialize(xmlString);
            }
            finally
            {
                if ((file != null))
                {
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
