/*
 * Keeps license key files in a store on disk under the common application data folder. Add copies
 * each file into its own GUID-named subfolder next to a KeyStoreData.xml manifest. A lazily
 * created singleton holds the store root, and two static dictionaries index the loaded items by
 * GUID and by MD5 checksum, so a file with identical content is stored only once. Initialize must
 * run first: it builds the folder tree and starts background workers that reload the manifests and
 * refresh the runtime and network license caches. Add, Clear, Export and ImportReplaceKeyStore
 * then change the folders and the dictionaries together.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;
using ICSharpCode.SharpZipLib.Zip;

namespace torneTec.SessionManagerGUI.LicenseKeyStore
{
    public class KeyStore
    {
        /// <summary>
        /// Name of the per-item manifest. ReadKeystoreToCache deletes any item subfolder that does
        /// not hold exactly one file with this name.
        /// </summary>
        private const string keyStoreDataFile = "KeyStoreData.xml";
        /// <summary>
        /// Created on the first read of Instance; the private constructor leaves the store root
        /// null until Initialize runs.
        /// </summary>
        private static KeyStore theKeyStore = null;

        /// <summary>
        /// Dictionary maps from GUID to KeyStoreItem
        /// </summary>
        private static Dictionary<string, KeyStoreItem> KeyStoreItems = new Dictionary<string, KeyStoreItem>();

        /// <summary>
        /// Dictionary maps from MD5 to KeyStoreItem
        /// </summary>
        private static Dictionary<string, KeyStoreItem> UniqueKeyStoreFiles = new Dictionary<string, KeyStoreItem>();

        /// <summary>
        /// Set by Initialize to the "Current" folder, not to LicenseKeyStore itself; each item
        /// subfolder, the zip export and the import all work relative to it.
        /// </summary>
        DirectoryInfo keyStoreRoot;
        bool initialized;

        private KeyStore()
        {
            this.KeyStoreRoot = null;
            this.Initialized = false;
        }

        public static KeyStore Instance
        {
            get
            {
                if (theKeyStore == null)
                {
                    theKeyStore = new KeyStore();
                }
                return KeyStore.theKeyStore;
            }
        }

        public DirectoryInfo KeyStoreRoot
        {
            get
            {
                return keyStoreRoot;
            }
            private set
            {
                keyStoreRoot = value;
            }
        }

        /// <summary>
        /// Returns a new list on each read, so callers can change the list without touching the
        /// GUID dictionary, though the items in it are the same objects.
        /// </summary>
        public IList<KeyStoreItem> Items
        {
            get
            {
                return new List<KeyStoreItem>(KeyStoreItems.Values);
            }
        }

        /// <summary>
        /// Set only in the completion handler of the keystore-reading worker, so it stays false
        /// after Initialize returns until that background read has finished.
        /// </summary>
        public bool Initialized
        {
            get { return initialized; }
            private set { initialized = value; }
        }

        /// <summary>
        /// The return value reflects only the folder creation; failures in the background reads are
        /// logged in their completion handlers and never change it.
        /// </summary>
        public bool Initialize()
        {
            bool success = true;

            try
            {
                // first step: where to save keystore
                string commonApplicationData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                DirectoryInfo appData = new DirectoryInfo(commonApplicationData);
                // CreateSubdirectory returns an existing folder as is, so repeated runs reuse
                // CommonApplicationData\torneTec\InstallationManager\LicenseKeyStore\Current.
                DirectoryInfo tornetecFolder = appData.CreateSubdirectory("torneTec");
                DirectoryInfo imFolder = tornetecFolder.CreateSubdirectory("InstallationManager");
                DirectoryInfo keyStoreRoot = imFolder.CreateSubdirectory("LicenseKeyStore");
                DirectoryInfo keyStoreCurrent = keyStoreRoot.CreateSubdirectory("Current");
                this.KeyStoreRoot = keyStoreCurrent;
            }
            catch(Exception ex)
            {
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred in method " + MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name + ": " + "Failed to create keystore folder.", ex);
                success = false;
            }

            // Runs even when folder creation failed; a failed MAC address read is only logged and
            // does not affect the result.
            if (!MacAddressViewModel.ReadToCache())
            {
                SessionManagerLogging.WriteErrorLogEntry("An error occurred in method " + MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name + ": " + string.Format("Reading MAC Addresses to cache failed."));
            }

            // second step: look for keys 
            if (success)
            {
                try
                {
                    bool workSuccess = true;
                    // The workers below are started one after another without waiting, so the
                    // keystore read and the two license-cache reads can run at the same time. This
                    // one reads the singleton's Items, not this instance's.
                    this.DoWorkAsyncronously((worker, e) =>
                    {
                        if (ReadKeystoreToCache())
                        {
                            IList<KeyStoreItem> keystoreItems = KeyStore.Instance.Items;
                            foreach (KeyStoreItem keyStoreItem in keystoreItems)
                                KeyDiskViewModel.Add(keyStoreItem);
                        }
                        else
                            workSuccess = false;
                    }, (sender, e) =>
                        {
                            // BackgroundWorker raises RunWorkerCompleted through the
                            // synchronization context of the starting thread, so on the WPF UI
                            // thread this assignment runs there.
                            Initialized = workSuccess;
                            if (!workSuccess)
                            {
                                MessageHandler.Instance.WriteToLog("An error occurred in method torneTec.SessionManagerGUI.LicenseKeyStore.KeyStore.Initialize: " + string.Format("Failed reading keystore to cache."), true);
                            }
                        }
                    );
                }
                catch (Exception ex)
                {
                    // This catch covers only starting the worker; an exception thrown inside the
                    // DoWork delegate is passed to the completion handler's event arguments
                    // instead.
                    SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred in method " + MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name + ": " + string.Format("Failed reading keystore to cache."), ex);
                }
            }

            // third step: got to know the number of keys belonging to session manager
            if (success)
            {
                try
                {
                    bool workSuccess = true;
                    this.DoWorkAsyncronously((worker, e) =>
                        {
                            if (!ReadRuntimeLicensesToCache())
                                workSuccess = false;
                        }, (sender, e) =>
                            {
                                if (!workSuccess)
                                {
                                    SessionManagerLogging.WriteErrorLogEntry("An error occurred in method torneTec.SessionManagerGUI.LicenseKeyStore.KeyStore.Initialize: " + string.Format("Failed reading license files to cache."));
                                }
                            }
                        );
                }
                catch (Exception ex)
                {
                    SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred in method " + MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name + ": " + string.Format("Failed reading license files to cache."), ex);
                }

                // fourth step: go to know the number of network licenses
                if (success)
                {
                    try
                    {
                        bool workSuccess = true;
                        this.DoWorkAsyncronously((worker, e) =>
                            {
                                if (!ReadNetworkLicensesToCache())
                                    workSuccess = false;
                            }, (sender, e) =>
                                {
                                    if (!workSuccess)
                                    {
                                        SessionManagerLogging.WriteErrorLogEntry("An error occurred in method torneTec.SessionManagerGUI.LicenseKeyStore.KeyStore.Initialize: " + string.Format("Failed reading license files to cache."));
                                    }
                                }
                            );
                    }
                    catch (Exception ex)
                    {
                        SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred in method " + MethodBase.GetCurrentMethod().DeclaringType.ToString() + "." + MethodInfo.GetCurrentMethod().Name + ": " + string.Format("Failed reading license files to cache."), ex);
                    }
                }
            }
            return success;
        }

        private bool ReadNetworkLicensesToCache()
        {
            return NetLicenseViewModel.ReadToCache(ApplicationState.Instance.SessionManager);
        }

        private bool ReadRuntimeLicensesToCache()
        {
            return RuntimeLicenseViewModel.ReadToCache(ApplicationState.Instance.SessionManager);
        }

        /// <summary>
        /// Each call creates a new worker with no reference kept and returns as soon as
        /// RunWorkerAsync has queued the work.
        /// </summary>
        private void DoWorkAsyncronously(DoWorkEventHandler doWork, RunWorkerCompletedEventHandler runWorkerCompleted)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.WorkerReportsProgress = true;
            worker.DoWork += doWork;
            worker.RunWorkerCompleted += runWorkerCompleted;
            worker.RunWorkerAsync();
        }

        /// <summary>
        /// Returns null for a null, empty or whitespace id and for any id not in the GUID
        /// dictionary.
        /// </summary>
        public KeyStoreItem GetById(string id)
        {
            if (!string.IsNullOrWhiteSpace(id))
            {
                if (KeyStoreItems.ContainsKey(id))
                {
                    return KeyStoreItems[id];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the GUID under which the content is stored. For a duplicate this is the existing
        /// item's GUID, with foundDuplicate set. When a step fails, the newly generated id is still
        /// returned, although nothing is stored under it.
        /// </summary>
        public string Add(string path, out bool foundDuplicate)
        {
            foundDuplicate = false;
            // A new GUID is drawn until none of the loaded items uses it.
            string id = CreateGuid();
            // be sure that GUID doesn't exist yet
            if (KeyStoreItems.ContainsKey(id))
            {
                string newId;
                do
                {
                    newId = CreateGuid();
                } while (KeyStoreItems.ContainsKey(newId));
                id = newId;
            }

            bool success = true;
            KeyStoreItem item = null;
            DirectoryInfo directory = null;

            try
            {
                // The item's folder is named by its GUID directly under the Current folder.
                directory = KeyStoreRoot.CreateSubdirectory(id);
                FileInfo sourceFile = new FileInfo(path);
                string newFileName = Path.Combine(directory.FullName, sourceFile.Name);
                // Overwrites a file of the same name. The attributes are then reset so that a
                // read-only source does not leave a read-only copy, which a recursive folder
                // delete would fail on.
                sourceFile.CopyTo(newFileName, true);
                FileInfo newFile = new FileInfo(newFileName);
                newFile.Attributes = FileAttributes.Normal;
                item = new KeyStoreItem(sourceFile.Name, sourceFile.DirectoryName, directory.FullName);
                item.Uuid = id;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to create KeyStoreItem storage structure: " + id, ex, true);
                success = false;
            }

            // A failed copy leaves the GUID folder without a manifest; the next
            // ReadKeystoreToCache deletes such folders.
            if (success)
            {
                try
                {
                    item.ComputeMD5();

                    // Duplicates are found by content checksum. For example, adding the same file
                    // twice returns the first call's GUID on the second call and removes the
                    // folder just made for it.
                    if (UniqueKeyStoreFiles.ContainsKey(item.Checksum))
                    {
                        MessageHandler.Instance.WriteToLog("Found duplicate KeyStoreItem - Checksum: " + item.Checksum, false);

                        // use the existing item
                        KeyStoreItem existingItem = UniqueKeyStoreFiles[item.Checksum];
                        // The duplicate's GUID replaces the new one, so the caller gets the item
                        // that is already in the store.
                        id = existingItem.Uuid;
                        foundDuplicate = true;

                        if (directory != null)
                        {
                            directory.Delete(true); // no need for this subfolder of keystore
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The copied file stays in its folder without a manifest, so it is pruned on
                    // the next cache read.
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create checksum for KeyStoreItem : " + id, ex, true);
                    item.Valid = false;
                    success = false;
                }
            }

            if (success && !foundDuplicate)
            {
                try
                {
                    item.Analyse();
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to analyse KeyStoreItem: " + id, ex, true);
                    item.Valid = false;
                    success = false;
                }
            }

            if (success && !foundDuplicate)
            {
                // The manifest is written before the item enters the dictionaries. The checksum
                // check above keeps the UniqueKeyStoreFiles.Add from meeting an existing key.
                SaveToFile(item);
                KeyStoreItems.Add(id, item);
                UniqueKeyStoreFiles.Add(item.Checksum, item);
            }
            return id;
        }
        
        internal void SaveToFile(KeyStoreItem item)
        {
            // The manifest lives in the item's own folder, which ReadKeystoreToCache later relies
            // on to find and relocate it.
            item.SaveToFile(Path.Combine(item.LocalPath, keyStoreDataFile));
        }

        private static string CreateGuid()
        {
            Guid id = Guid.NewGuid();
            return id.ToString();
        }

        /// <summary>
        /// Zips the whole Current folder into a temporary file first and only then replaces the
        /// target, so a failing zip leaves any existing file at path untouched.
        /// </summary>
        public bool Export(string path)
        {
            string tempFile = Path.GetTempFileName();
            bool success = true;
            try
            {
                FastZip zip = new FastZip();
                zip.CreateEmptyDirectories = true;
                zip.RestoreAttributesOnExtract = true;
                zip.RestoreDateTimeOnExtract = true;
                bool recurse = true;
                string filter = null;
                // With recurse true and a null filter, every file in every item subfolder is
                // included.
                zip.CreateZip(tempFile, KeyStoreRoot.FullName, recurse, filter);
                if (File.Exists(path))
                    File.Delete(path);
                File.Move(tempFile, path);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to export the keystore.", ex, true);
                // Failures are both logged and shown to the user in a message box; the method then
                // returns false.
                MessageHandler.Instance.WriteToLogAndDisplay(
                    string.Format(
                        "Exporting the keystore to '{0}' failed. Possible reasons are e.g. insufficient user rights, read only media, existing file that cannot be overwritten.",
                        path),
                    Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error,
                    true);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Clear already empties the dictionaries and deletes the folder; the second delete here is
        /// what decides whether extraction proceeds. The dictionaries stay empty afterwards, since
        /// nothing in this method reloads them, and exceptions from ExtractZip are not caught here.
        /// </summary>
        public bool ImportReplaceKeyStore(string path)
        {
            this.Clear();
            bool success = DeleteKeystoreFolder();
            if (success)
            {
                FastZip zip = new FastZip();
                zip.CreateEmptyDirectories = true;
                zip.RestoreAttributesOnExtract = true;
                zip.RestoreDateTimeOnExtract = true;
                string filter = null;
                zip.ExtractZip(path, KeyStoreRoot.FullName, filter);
            }
            return success;
        }

        /// <summary>
        /// Deletes and recreates the root so that KeyStoreRoot still points at an existing, empty
        /// folder.
        /// </summary>
        private bool DeleteKeystoreFolder()
        {
            DirectoryInfo directoryInfo = KeyStoreRoot;
            bool success = true;
            try
            {
                // Delete keystore folder in a very simple way.
                directoryInfo.Delete(true);
                directoryInfo.Create();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to import the keystore because the current keystore could not be deleted.", ex, true);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Both dictionaries are cleared first, so after an exception part way through they hold
        /// only the items read so far.
        /// </summary>
        public bool ReadKeystoreToCache()
        {
            bool success = true;
            try
            {
                KeyStoreItems.Clear();
                UniqueKeyStoreFiles.Clear();

                DirectoryInfo directory = this.KeyStoreRoot;

                // GetFiles on a subfolder searches only its top level, so a folder whose manifest
                // lies deeper is removed here.
                DirectoryInfo[] subDirectories = directory.GetDirectories();
                foreach (DirectoryInfo subDirectory in subDirectories)
                {
                    FileInfo[] manifestFiles = subDirectory.GetFiles(keyStoreDataFile);
                    if (!(manifestFiles.Count() == 1))
                        subDirectory.Delete(true); // there is no good file in this folder
                }

                // The recursive search finds the manifest in each remaining subfolder. A manifest
                // that fails to load is logged and skipped, and the others are still read.
                IEnumerable<FileInfo> manifesFiles = directory.EnumerateFiles(keyStoreDataFile, SearchOption.AllDirectories);
                foreach (FileInfo file in manifesFiles)
                {
                    KeyStoreItem keyStoreItem = null;
                    Exception exception = null;
                    if (KeyStoreItem.LoadFromFile(file.FullName, out keyStoreItem, out exception))
                    {
                        // A second manifest with the same GUID or checksum makes Dictionary.Add
                        // throw, and the outer catch then ends the whole load.
                        KeyStoreItems.Add(keyStoreItem.Uuid, keyStoreItem);
                        // Takes the path from where the manifest was actually found, so items from
                        // an imported or moved store point at their current folder.
                        UpdateLocalPath(file, keyStoreItem);
                        UniqueKeyStoreFiles.Add(keyStoreItem.Checksum, keyStoreItem);
                    }
                    else
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Failed to deserialize KeystoreItem.", exception, true);
                        success = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to deserialize Keystore.", ex, true);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Child items share the parent's folder, so each one gets the same path.
        /// </summary>
        static void UpdateLocalPath(FileInfo file, KeyStoreItem item)
        {
            string newLocalPath = file.DirectoryName;
            item.LocalPath = newLocalPath;
            foreach (KeyStoreItem child in item.Children)
            {
                child.LocalPath = newLocalPath;
            }
        }

        /// <summary>
        /// Clears the keystore.
        /// </summary>
        internal void Clear()
        {
            // Clears the in-memory indexes and then empties the folder on disk; a failed delete is
            // only logged by DeleteKeystoreFolder.
            KeyStoreItems.Clear();
            UniqueKeyStoreFiles.Clear();
            DeleteKeystoreFolder();
        }

        /// <summary>
        /// Clears the keystore by removing the specified item from the keystore.
        /// </summary>
        internal void Clear(KeyStoreItem keyStoreItem)
        {
            // The item is removed only when it is present in both dictionaries; it is removed by
            // its own Uuid and Checksum, and then its folder is deleted.
            if (keyStoreItem != null)
            {
                if (KeyStoreItems.ContainsValue(keyStoreItem) && UniqueKeyStoreFiles.ContainsValue(keyStoreItem))
                {
                    KeyStoreItems.Remove(keyStoreItem.Uuid);
                    UniqueKeyStoreFiles.Remove(keyStoreItem.Checksum);
                    DeleteKeystoreItemFolder(keyStoreItem);
                }
            }
        }

        /// <summary>
        /// Deletes the folder of the specified keystore item.
        /// </summary>
        private void DeleteKeystoreItemFolder(KeyStoreItem keyStoreItem)
        {
            // Failures are logged but not rethrown; by then the item has already left both
            // dictionaries, so a folder that is left behind reappears on the next
            // ReadKeystoreToCache.
            try
            {
                DirectoryInfo directoryInfo = new DirectoryInfo(keyStoreItem.LocalPath);
                directoryInfo.Delete(true);
            }
            catch(Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to delete keystore item folder: " + keyStoreItem.LocalPath, ex, true);
            }
        }
    }
}
