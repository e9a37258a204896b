/*
 * Represents one license configuration backup, identified by the moment it was taken. The
 * timestamp is formatted to a folder name (UniqueName) that names both the backup folders placed
 * beside license files and the annotation folder. Backup folders are collected in a dictionary
 * keyed by lowercased full path, so the same folder registered twice is kept once. Delete removes
 * all of them and then the annotation folder. User and tool annotations are kept as attributes of
 * LicenseConfigurationBackup.xml in the annotation folder, written by WriteAnnotation and read
 * back by ReadAnnotation. CompareTo orders instances chronologically.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using System.Collections.Generic;
using torneTec.SessionManagerGUI.UserMessages;


namespace torneTec.SessionManagerGUI.Utils
{
    public class LicenseBackupItem : IComparable
    {
        public LicenseBackupItem(DateTime timeStamp) 
        {
            TimeStamp = timeStamp;
            Locations = new List<String>(); 
        }

        internal void AddBackupLocationIfRequired(DirectoryInfo backup)
        {
            // The key is the lowercased full path, so two paths that differ only in letter case
            // count as one location, and the first DirectoryInfo registered is the one kept.
            if (!backups.ContainsKey(backup.FullName.ToLower()))
            {
                backups[backup.FullName.ToLower()] = backup;
            }
        }

        public String UniqueName
        {
            get
            {
                // The format uses a 12-hour clock plus the invariant AM/PM designator and keeps
                // whole seconds only: a time of 14:05:09.750 yields the time part "02-05-09-PM".
                return DateTimeToTimeStamp(TimeStamp);
            }
        }

        public DateTime TimeStamp
        {
            get; private set;
        }

        public String ToolTip
        {
            get
            {
                // CanUserDelete is assigned by LicenseBackupManager.MarkItemsAsDeletable, so this
                // text reflects the state from the last time the item list was built.
                if (CanUserDelete)
                {
                    return "To remove a license configuration backup select it first.";
                }
                else
                {
                    return "The license configuration backup cannot be removed.";
                }
            }
        }

        public String Annotation
        {
            get; set;
        }

        public Boolean IsSelected
        {
            get; set;
        }

        public Boolean CanUserDelete
        {
            get; internal set;
        }

        public String ToolAnnotation
        {
            get; internal set;
        }

        internal List<String> Locations
        {
            get; private set;
        }

        internal static DateTime? TimeStampToDateTime(String timeStamp)
        {
            CultureInfo cultureInfo = CultureInfo.InvariantCulture;

            DateTime? result = null;
            try
            {                
                // Uses the same pattern as DateTimeToTimeStamp, so a folder name produced there
                // parses back to the same value truncated to seconds. Any name that does not match
                // throws, and the catch turns that into a logged message and a null result.
                result = DateTime.ParseExact(timeStamp, "yyyy-MM-dd hh-mm-ss-tt", cultureInfo);
                
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to translate timestamp: '{0}'", timeStamp), ex, true);
            }
            return result;
        }

        internal static String DateTimeToTimeStamp(DateTime timeStamp)
        {
            // Sub-second parts are dropped, so two items created within the same second get the
            // same name.
            return String.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd hh-mm-ss-tt}", timeStamp);
        }

        public int CompareTo(object obj)
        {
            LicenseBackupItem lbi = obj as LicenseBackupItem;
            if (lbi != null)
            {
                // Orders oldest first. A null or a non-LicenseBackupItem argument compares as
                // equal (0) rather than throwing.
                return DateTime.Compare(this.TimeStamp, lbi.TimeStamp);
            }
            return 0;
        }

        public DirectoryInfo AnnotationFolder
        {
            get;
            set;
        }

        internal void Delete()
        {
            const string fileErrMsg = "Failed to delete license configuration backup: ";
            const string folderErrMsg = "Failed to delete annotation folder: ";

            // Each registered backup folder is deleted recursively on its own. A failure is logged
            // and the loop goes on with the remaining folders.
            foreach (DirectoryInfo backup in backups.Values)
            {
                //delete the backup locations
                try
                {
                    backup.Delete(true); //recursively
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog(fileErrMsg + backup.FullName, ex, true);
                }
            }


            try
            {
                // When AnnotationFolder is null this call throws, and the catch then logs
                // UniqueName instead of a folder path.
                AnnotationFolder.Delete(true); //we need also to remove the folders
            }
            catch (Exception ex)
            {
                if (AnnotationFolder != null)
                {
                    MessageHandler.Instance.WriteExceptionToLog(folderErrMsg + AnnotationFolder.FullName, ex, true);
                }
                else
                {
                    MessageHandler.Instance.WriteExceptionToLog(folderErrMsg + UniqueName, ex, true);
                }
            }
        }

        internal void WriteAnnotation(DirectoryInfo annotationFolder)
        {
            // Passing null keeps the current AnnotationFolder. SyncLicenseBackupWithDisk relies on
            // this to rewrite an annotation in place.
            if (annotationFolder != null)
            {
                AnnotationFolder = annotationFolder;
            }
            XElement licenseBackupRoot = new XElement("LicenseConfigurationBackup");
            // SetAttributeValue with a null value leaves the attribute out, and ReadAnnotation's
            // string cast turns a missing attribute back into null.
            licenseBackupRoot.SetAttributeValue("UserAnnotation", Annotation);
            licenseBackupRoot.SetAttributeValue("ToolAnnotation", ToolAnnotation);

            if (AnnotationFolder != null)
            {
                // Save overwrites any existing annotation file in the folder.
                licenseBackupRoot.Save(AnnotationFolder.FullName + "\\LicenseConfigurationBackup.xml");
            }
            else
            {
                MessageHandler.Instance.WriteToLog("Internal error: Could not write annotation (null).", true);
            }
        }

        internal void ReadAnnotation(DirectoryInfo annotationFolder)
        {
            AnnotationFolder = annotationFolder;

            // Load throws if the XML file is absent or malformed. Nothing here catches it, so the
            // exception reaches the caller.
            XDocument licenseFile = XDocument.Load(AnnotationFolder.FullName + "\\LicenseConfigurationBackup.xml");
            Annotation = (String)licenseFile.Root.Attribute("UserAnnotation");
            ToolAnnotation = (String)licenseFile.Root.Attribute("ToolAnnotation");
        }

        private Dictionary<string, DirectoryInfo> backups = new Dictionary<string, DirectoryInfo>();
    }
}
