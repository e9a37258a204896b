/*
 * Singleton that creates, discovers, restores and deletes license configuration backups
 * ("baselines"). A baseline is a timestamp-named folder under a LicBackup subdirectory next to
 * each license file of every installation set, holding a copy named license.dsp. It has a matching
 * annotation folder of the same name under LicenseConfigBackup in the application data path.
 * Initialize must run first: it sets licConfigBackup, maps the annotation folders already present,
 * rebuilds Baselines from disk and creates an initial baseline if none exist. The UI reads items
 * through GetLicenseBackupItems and hands edits and deletions back through
 * SyncLicenseBackupWithDisk.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Collections.ObjectModel;

using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Utils
{
    class LicenseBackupManager
    {
        private static LicenseBackupManager theInstance = null;
        /// <summary>
        /// Number of newest baselines that MarkItemsAsDeletable always protects from deletion.
        /// </summary>
        private const int licenseConfigurationBackupThreshold = 10;
        /// <summary>
        /// Stays null until Initialize obtains the application data path. CreateAndAddBaseLineName
        /// and RefreshBaselines call CreateSubdirectory on it.
        /// </summary>
        private DirectoryInfo licConfigBackup = null;
        /// <summary>
        /// Annotation folders found under LicenseConfigBackup at Initialize, plus those created
        /// since, keyed by folder name. RefreshBaselines uses membership to decide between reading
        /// an existing annotation and writing an empty one.
        /// </summary>
        private Dictionary<String, DirectoryInfo> annotationMap = new Dictionary<string, DirectoryInfo>();
        /// <summary>
        /// All known baselines keyed by UniqueName, which is also the backup folder name on disk.
        /// </summary>
        private Dictionary<String, LicenseBackupItem> Baselines = new Dictionary<string, LicenseBackupItem>();

        private LicenseBackupManager()
        { }

        public static LicenseBackupManager Instance
        {
            get
            {
                // Created lazily on first access; every later access returns the same object.
                if (theInstance == null)
                {
                    theInstance = new LicenseBackupManager();
                }

                return theInstance;
            }
        }

        /// <summary>
        /// Returns the new baseline's TimeStamp.ToString() in the current culture, not its folder
        /// name. Returns an empty string if any license file failed to back up. The item has
        /// already been registered by then, so it stays in Baselines even on failure.
        /// </summary>
        public String CreateBaseline(String userAnnotation, String toolAnnotation)
        {
            ISessionManager sessionManager = ApplicationState.Instance.SessionManager;

            LicenseBackupItem backup;
            // The annotation folder and the Baselines entry are created before any license file is
            // copied.
            String baselineName = CreateAndAddBaseLineName(userAnnotation, toolAnnotation, out backup);
            Boolean success = true;
            String uniqueName = backup.UniqueName;

            foreach (IInstallationSet installationSet in sessionManager.InstallationSets)
            {
                foreach (string licFile in installationSet.LicenseFilePaths)
                {
                    try
                    {
                        FileInfo licenseFileInfo = new FileInfo(licFile);
                        DirectoryInfo dir = licenseFileInfo.Directory;
                        // CreateSubdirectory returns the existing LicBackup folder if there is
                        // one, so repeated baselines share it.
                        DirectoryInfo licBackup = dir.CreateSubdirectory("LicBackup");
                        SystemService.AddModifyRightForEveryone(licBackup);

                        if (!Directory.Exists(uniqueName))
                        {
                            // The timestamp folder is registered with the item before copying, so
                            // Delete can remove it even if the copy below fails.
                            DirectoryInfo timestampDir = licBackup.CreateSubdirectory(uniqueName);
                            SystemService.AddModifyRightForEveryone(timestampDir);
                            backup.AddBackupLocationIfRequired(timestampDir);
                            // A missing license file still leaves an empty timestamp folder.
                            // Restore later logs that license.dsp is missing there.
                            if (licenseFileInfo.Exists)
                            {
                                FileInfo newLicenseFileInfo = licenseFileInfo.CopyTo(Path.Combine(timestampDir.FullName, "license.dsp"), true);
                                SystemService.AddModifyRightForEveryone(newLicenseFileInfo);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to create backup for file: '{0}'", licFile), e, true);
                        // A failure for one file does not stop the others, but it marks the whole
                        // baseline as failed.
                        success = false;
                    }
                }
            }

            if (!success)
            {
                baselineName = String.Empty;
            }

            return baselineName;
        }

        /// <summary>
        /// Stamps the baseline with DateTime.Now, writes its annotation into a new
        /// LicenseConfigBackup subfolder and registers it in both dictionaries. A second baseline
        /// in the same second gets the same UniqueName and overwrites both entries.
        /// </summary>
        private String CreateAndAddBaseLineName(String userAnnotation, String toolAnnotation, out LicenseBackupItem backup)
        {
            backup = new LicenseBackupItem(DateTime.Now);
            backup.ToolAnnotation = toolAnnotation;
            backup.Annotation = userAnnotation;

            DirectoryInfo timeStampFolder = licConfigBackup.CreateSubdirectory(backup.UniqueName);
            backup.WriteAnnotation(timeStampFolder);
            annotationMap[backup.UniqueName] = timeStampFolder;
            this.Baselines[backup.UniqueName] = backup;
            return backup.TimeStamp.ToString();
        }

        public Boolean Restore(DateTime timeStamp)
        {
            ISessionManager sessionManager = ApplicationState.Instance.SessionManager;

            // Converting to the folder-name format drops sub-seconds, so a TimeStamp carrying
            // milliseconds still finds its folder.
            String to = LicenseBackupItem.DateTimeToTimeStamp(timeStamp);

            //create the paths on which to operate directory manipulation.
            foreach (IInstallationSet installationSet in sessionManager.InstallationSets)
            {
                foreach (string licFile in installationSet.LicenseFilePaths)
                {
                    try
                    {
                        FileInfo licenseFileInfo = new FileInfo(licFile);
                        SystemService.AddModifyRightForEveryone(licenseFileInfo);
                        DirectoryInfo dir = licenseFileInfo.Directory;

                        // "LicBackup" has no wildcards, so this matches at most one folder. Any
                        // other count is logged as not restorable.
                        DirectoryInfo[] backupDir = dir.GetDirectories("LicBackup");
                        if (backupDir.Length == 1)
                        {
                            DirectoryInfo licBackup = backupDir[0];
                            backupDir = licBackup.GetDirectories(to);

                            if (backupDir.Length == 1)
                            {
                                DirectoryInfo currentBackup = backupDir[0];
                                FileInfo[] backupFiles = currentBackup.GetFiles("license.dsp");

                                if (backupFiles.Length == 1)
                                {
                                    // Overwrites the live license file with the backed-up
                                    // license.dsp.
                                    backupFiles[0].CopyTo(licenseFileInfo.FullName, true);
                                    SystemService.AddModifyRightForEveryone(licenseFileInfo);
                                }
                                else
                                {
                                    MessageHandler.Instance.WriteToLog(String.Format("Could not restore (license.dsp): '{0}''{1}'" ,installationSet.DisplayName, licFile), true);
                                }
                            }
                            else
                            {
                                MessageHandler.Instance.WriteToLog(String.Format("Could not restore: '{0}''{1}''{2}'", installationSet.DisplayName, licFile, to), true);
                            }
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog(String.Format("Could not restore (LicBackup): '{0}''{1}'", installationSet.DisplayName, licFile), true);
                        }
                    }
                    catch (Exception e)
                    {
                        MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to restore file: '{0}'", licFile), e, true);
                    }
                }
            }

            // The result is true in every case. Failures for individual files are only logged, so
            // callers cannot tell a partial restore from a full one.
            return true;
        }

        /// <summary>
        /// Any exception is logged and swallowed, which can leave the manager only partly
        /// initialized, for example with licConfigBackup still null.
        /// </summary>
        internal void Initialize()
        {
            try
            {
                DirectoryInfo appDataPath;
                if (ApplicationState.Instance.TryGetAppDataPath(out appDataPath))
                {
                    licConfigBackup = appDataPath.CreateSubdirectory(@"LicenseConfigBackup");


                    foreach (DirectoryInfo dir in licConfigBackup.GetDirectories())
                    {
                        annotationMap[dir.Name] = dir;
                    }
                }


                RefreshBaselines();

                // An initial baseline is created only when no backup folder was found beside any
                // license file.
                if (this.Baselines.Count < 1)
                {
                    this.CreateBaseline(String.Empty, "Initial license backup.");
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to initialize baseline manager.", ex, true);
            }
        }

        /// <summary>
        /// Scans the LicBackup folder beside each license file. A folder already known is added as
        /// another location of its baseline. A folder whose name parses as a timestamp becomes a
        /// new baseline with an annotation folder. Any other folder is deleted. Nothing here
        /// catches exceptions, so they propagate to the caller.
        /// </summary>
        internal void RefreshBaselines()
        {
            ISessionManager sessionManager = ApplicationState.Instance.SessionManager;

            foreach (IInstallationSet installationSet in sessionManager.InstallationSets)
            {
                foreach (string licFile in installationSet.LicenseFilePaths)
                {
                    FileInfo licenseFileInfo = new FileInfo(licFile);
                    SystemService.AddModifyRightForEveryone(licenseFileInfo);

                    DirectoryInfo dir = licenseFileInfo.Directory;

                    DirectoryInfo[] backupDir = dir.GetDirectories("LicBackup");
                    if (backupDir.Length == 1)
                    {
                        DirectoryInfo licBackup = backupDir[0];
                        DirectoryInfo[] backupDirs = licBackup.GetDirectories();

                        foreach (DirectoryInfo backup in backupDirs)
                        {
                            LicenseBackupItem lbi = null;
                            // The dictionary compares folder names case-sensitively, while
                            // LicenseBackupItem compares locations case-insensitively.
                            if (this.Baselines.ContainsKey(backup.Name))
                            {
                                lbi = this.Baselines[backup.Name];
                                lbi.AddBackupLocationIfRequired(backup);
                            }
                            else
                            {
                                DateTime? result = LicenseBackupItem.TimeStampToDateTime(backup.Name);
                                if (result != null)
                                {
                                    lbi = new LicenseBackupItem(result.Value);
                                    this.Baselines[backup.Name] = lbi;
                                    lbi.AddBackupLocationIfRequired(backup);

                                    // CreateSubdirectory returns the existing folder or creates
                                    // one, so the annotation folder exists before it is read or
                                    // written.
                                    DirectoryInfo annotationFolder = licConfigBackup.CreateSubdirectory(backup.Name);

                                    // If the folder was mapped but holds no annotation file,
                                    // ReadAnnotation throws and the scan stops there.
                                    if (annotationMap.ContainsKey(backup.Name))
                                    {
                                        lbi.ReadAnnotation(annotationFolder);
                                    }
                                    else
                                    {
                                        lbi.ToolAnnotation = String.Empty;
                                        lbi.Annotation = String.Empty;
                                        lbi.WriteAnnotation(annotationFolder);
                                    }
                                }
                                else
                                {
                                    // Folder names that are not timestamps are removed. The
                                    // attributes are reset to Normal first so that a read-only
                                    // flag on the folder itself does not block the recursive
                                    // delete.
                                    backup.Attributes = FileAttributes.Normal;
                                    backup.Delete(true);
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Produces the name a baseline created at this moment would get, using the same
        /// second-precision format.
        /// </summary>
        internal String CreateBaseLineUniqueName()
        {
            return LicenseBackupItem.DateTimeToTimeStamp(DateTime.Now);
        }

        /// <summary>
        /// Builds a new collection on each call, in dictionary enumeration order rather than by
        /// time. Deletability is recomputed first.
        /// </summary>
        internal ObservableCollection<LicenseBackupItem> GetLicenseBackupItems()
        {
            ObservableCollection<LicenseBackupItem> items = new ObservableCollection<LicenseBackupItem>();

            this.MarkItemsAsDeletable();

            foreach (LicenseBackupItem item in Baselines.Values)
            {                             
                items.Add(item);
            }

            return items;
        }

        private void MarkItemsAsDeletable()
        {
            // SortedList orders by TimeStamp. Add throws if two baselines share the exact same
            // TimeStamp.
            SortedList<DateTime, LicenseBackupItem> sortedBackupItems = new SortedList<DateTime, LicenseBackupItem>();

            foreach (LicenseBackupItem item in Baselines.Values)
            {
                sortedBackupItems.Add(item.TimeStamp, item);
            }

            // Example: 13 baselines give a limit of 3, so sorted indices 0 to 2 (the oldest)
            // become deletable and the newest 10 do not. With 10 or fewer, the limit is zero or
            // negative and nothing is deletable.
            int limit = Baselines.Values.Count - licenseConfigurationBackupThreshold;
            for (int i = 0; i < Baselines.Values.Count; i++)
            {
                // Selection is cleared each time the list is rebuilt.
                sortedBackupItems.Values[i].IsSelected = false;
                if (i < limit)
                {
                    sortedBackupItems.Values[i].CanUserDelete = true;
                }
                else
                {
                    sortedBackupItems.Values[i].CanUserDelete = false;
                }
            }
        }
        
        /// <summary>
        /// Deletions come first: each item is dropped from both dictionaries before its folders are
        /// removed from disk. The remaining edited items then rewrite their annotation files in
        /// place.
        /// </summary>
        internal void SyncLicenseBackupWithDisk(List<LicenseBackupItem> toBeSynchronized, List<LicenseBackupItem> toBeDeleted)
        {
            foreach (LicenseBackupItem licenseBackupItem in toBeDeleted)
            {
                LicenseBackupItem lbi = licenseBackupItem;
                this.Baselines.Remove(lbi.UniqueName);
                this.annotationMap.Remove(lbi.UniqueName);
                lbi.Delete();
            }

            foreach (LicenseBackupItem licenseBackupItem in toBeSynchronized)
            {
                LicenseBackupItem lbi = licenseBackupItem;
                lbi.WriteAnnotation(null);
            }
        }
    }
}
