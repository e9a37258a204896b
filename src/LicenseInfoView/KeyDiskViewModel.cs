/*
 * Wraps license key store items (key files, runtime license files and zip/piz containers) as
 * selectable WPF view-model nodes kept both as a parent/child tree and in one static flat Table.
 * Building a node from a KeyStoreItem wraps its children recursively and appends them to Table.
 * AddToTable also fills the Dongles and Releases display text by loading each file through the
 * accessors. The static selection helpers read and change IsSelected across Table, and
 * MergeKeyDisk uses those selections. It writes keys.dsp and License.dsp into a fresh temp folder,
 * zips that folder to the target path, then deletes the folder. Table, the folder map and the Id
 * counter are static and shared by every instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using System.Collections.ObjectModel;
using System.Windows;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.UserMessages;
using System.Text;
using torneTec.SessionManagerGUI.FileAccessor;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// View-model node for one key store item; static members manage the shared Table and the merge
    /// of selected entries into a single key disk archive.
    /// </summary>
    public class KeyDiskViewModel : INotifyPropertyChanged
    {
        #region Class Attributes

        /// <summary>
        /// Next Id to hand out; advanced by every constructed node, folder nodes included, and not
        /// reset by either Clear method.
        /// </summary>
        private static int ID = 0;

        /// <summary>
        /// Maps an item Path to the synthetic folder node that groups entries with that path; only
        /// AddToFolderMap and IsDefinedInFolderMap use it.
        /// </summary>
        private static Dictionary<String, KeyDiskViewModel> folderMap = new Dictionary<String, KeyDiskViewModel>();
        /// <summary>
        /// Flat list of all registered nodes, roots and children alike; every static query and
        /// merge step walks this list, not the tree.
        /// </summary>
        private static ObservableCollection<KeyDiskViewModel> table = new ObservableCollection<KeyDiskViewModel>();

        /// <summary>
        /// Direct children in the tree; replaced wholesale by the item constructor.
        /// </summary>
        private ObservableCollection<KeyDiskViewModel> children = new ObservableCollection<KeyDiskViewModel>();
        /// <summary>
        /// Null for a root; ParentId, IsRoot, HasParent, IsSelectionEditable and CanBeRemoved all
        /// derive from this.
        /// </summary>
        private KeyDiskViewModel parent = null;

        #endregion Class Attributes

        #region Instance Attributes

        /// <summary>
        /// Tri-state selection; only the value true counts as selected in the merge and annotation
        /// helpers, and InvertSelected leaves a null value as it is.
        /// </summary>
        private bool? isSelected;
        private string dongles = string.Empty;
        private KeyStoreItem item;
        private Guid uniqueId;
        /// <summary>
        /// Runtime license details of this entry; MergeLicenseFile reads its selected, active,
        /// unexpired lines.
        /// </summary>
        private IList<RuntimeLicenseInfo> runtimeInfo;
        /// <summary>
        /// Installation key details of this entry; CollectInformationAboutMergedKeyDisk reads CD
        /// names and build numbers from it.
        /// </summary>
        private IList<InstallationKeyInfo> keyInfo;
        private int id;

        #endregion Instance Attributes

        #region Ctors

        /// <summary>
        /// Gives the node empty info lists, an unselected state and the next Id; AddToFolderMap
        /// calls it alone, so folder nodes have no Item.
        /// </summary>
        private KeyDiskViewModel()
        {
            RuntimeInfo = new List<RuntimeLicenseInfo>();
            KeyInfo = new List<InstallationKeyInfo>();

            IsSelected = false;
            // Post-increment: the node takes the current counter value, so the first node gets 0,
            // the next 1, and so on.
            this.Id = ID++;
        }

        /// <summary>
        /// Builds a root node (no parent); Add appends it to Table after the constructor has
        /// already registered all its descendants.
        /// </summary>
        public KeyDiskViewModel(KeyStoreItem item) : this(item, null)
        {
        }

        /// <summary>
        /// Recursive constructor: sets Item and Parent first so each child can point back at this
        /// node.
        /// </summary>
        private KeyDiskViewModel(KeyStoreItem item, KeyDiskViewModel parent) : this()
        {
            Item = item;
            Parent = parent;
            // The ObservableCollection constructor enumerates the query at once, so each child's
            // own constructor runs here and registers that child's descendants before this node's
            // loop below.
            children = new ObservableCollection<KeyDiskViewModel>(from child in item.Children
                                                                  select new KeyDiskViewModel(child, this)
                                                                  );
            // Children are appended after their own descendants, so Table holds a subtree
            // deepest-first: root R with child C and grandchild G ends up as G, C, then R when Add
            // runs.
            foreach (KeyDiskViewModel child in Children)
            {
                AddToTable(child);
            }
        }

        #endregion Ctors

        #region Properties

        public static ObservableCollection<KeyDiskViewModel> Table
        {
            get { return table; }
        }

        public KeyStoreItem Item
        {
            get
            {
                return item;
            }

            set
            {
                item = value;
            }
        }
        public string FileName
        {
            get
            {
                return Item.FileName;
            }
        }
        public string Path
        {
            get
            {
                return Item.Path;
            }
        }
        public FileKind Kind
        {
            get
            {
                return Item.Kind;
            }
        }
        /// <summary>
        /// Writes through to the underlying item and notifies only on a real change; it does not
        /// persist, so SaveChangesToDisk has to follow, as SetAnnotationForSelected does.
        /// </summary>
        public string Annotation
        {
            get
            {
                return Item.Annotation;
            }

            set
            {
                if (Item.Annotation != value)
                {
                    Item.Annotation = value;
                    OnPropertyChanged("Annotation");
                }
            }
        }
        public DateTime Date
        {
            get
            {
                return Item.Date;
            }
        }
        /// <summary>
        /// Stored independently of Item and of Id; nothing in this class sets or reads it.
        /// </summary>
        public Guid UniqueID
        {
            get
            {
                return uniqueId;
            }

            set
            {
                uniqueId = value;
            }
        }
        public Boolean Valid
        {
            get
            {
                return Item.Valid;
            }
        }
        /// <summary>
        /// Picks an icon by file kind; zip and piz share one icon, and Unknown or any other kind
        /// shows the error icon. A new ImageSource is built on every read.
        /// </summary>
        public ImageSource Image
        {
            get
            {
                switch (Item.Kind)
                {
                    case FileKind.KeyFile:
                        return CreateImageSource("Setup_Install");
                    case FileKind.PizFile:
                        return CreateImageSource("SecurityLock");
                    case FileKind.ZipFile:
                        return CreateImageSource("SecurityLock");
                    case FileKind.RuntimeFile:
                        return CreateImageSource("Keys");
                    case FileKind.Unknown:
                        return CreateImageSource("error");
                    default:
                        return CreateImageSource("error");
                }
            }
        }
        internal IList<RuntimeLicenseInfo> RuntimeInfo
        {
            get
            {
                return runtimeInfo;
            }

            private set
            {
                runtimeInfo = value;
            }
        }
        internal IList<InstallationKeyInfo> KeyInfo
        {
            get
            {
                return keyInfo;
            }

            private set
            {
                keyInfo = value;
            }
        }

        public int Id
        {
            get
            {
                return id;
            }

            private set
            {
                id = value;
            }
        }
        /// <summary>
        /// Returns -1 for a root, otherwise the parent's Id; a child of the node with Id 3 returns
        /// 3.
        /// </summary>
        public int ParentId
        {
            get
            {
                if (Parent == null)
                {
                    return -1;
                }
                return Parent.Id;
            }
        }
        public ObservableCollection<KeyDiskViewModel> Children
        {
            get
            {
                return children;
            }
        }
        public Boolean IsRoot
        {
            get
            {
                return Parent == null;
            }
        }
        /// <summary>
        /// Recursively flips the selection of the node and of every descendant, each on its own, so
        /// a child does not take on its parent's new value. A null node stays null, but its
        /// children are still flipped. Returns the node's own value after the flip.
        /// </summary>
        public static System.Nullable<bool> InvertSelected(KeyDiskViewModel current)
        {
            if (current.Children.Count == 0)
            {
                if (current.IsSelected != null)
                {
                    current.IsSelected = !current.IsSelected;
                }
            }
            else
            {
                if (current.IsSelected != null)
                {
                    current.IsSelected = !current.IsSelected;
                }
                foreach (KeyDiskViewModel kdvm in current.Children)
                {
                    InvertSelected(kdvm);
                }
            }
            return current.IsSelected;
        }
        /// <summary>
        /// Raises IsSelected only when the value really changes, including moves to or from null.
        /// </summary>
        public bool? IsSelected
        {
            get
            {
                return isSelected;
            }

            set
            {
                if (isSelected != value)
                {
                    isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }
        public KeyDiskViewModel Parent
        {
            get
            {
                return parent;
            }

            set
            {
                parent = value;
            }
        }
        public Boolean HasParent
        {
            get
            {
                return Parent != null;
            }
        }
        /// <summary>
        /// Writes through to Item.Removed and notifies only when the flag changes.
        /// </summary>
        public Boolean Removed
        {
            get
            {
                return Item.Removed;
            }

            set
            {
                if (value != Item.Removed)
                {
                    Item.Removed = value;
                    OnPropertyChanged("Removed");
                }
            }
        }
        /// <summary>
        /// Only roots may have their selection edited directly.
        /// </summary>
        public bool IsSelectionEditable
        {
            get
            {
                return !HasParent;
            }
        }
        /// <summary>
        /// Same rule as IsSelectionEditable: only a root can be removed.
        /// </summary>
        public bool CanBeRemoved
        {
            get
            {
                return (Parent == null);
            }
        }

        #endregion Properties

        #region PublicInterface

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged for the given property name when a handler is attached.
        /// </summary>
        protected virtual void OnPropertyChanged(String propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion PublicInterface

        #region HelperMethods

        /// <summary>
        /// Always saves the root's item, so an edit to any node of a tree persists through the root
        /// entry.
        /// </summary>
        internal void SaveChangesToDisk()
        {
            KeyStore.Instance.SaveToFile(GetRoot(this).Item);
        }

        /// <summary>
        /// Appends to Table, then fills Dongles and Releases, which reads the item's local file
        /// from disk.
        /// </summary>
        private static void AddToTable(KeyDiskViewModel kdvm)
        {
            table.Add(kdvm);
            AddDisplayInfo(kdvm);
        }

        /// <summary>
        /// Hangs the node under the folder node for its Path and creates that folder node the first
        /// time a path is seen. New folder nodes go into Table and the map.
        /// </summary>
        private static void AddToFolderMap(KeyDiskViewModel kdvm)
        {
            KeyDiskViewModel folder = null;

            if (folderMap.ContainsKey(kdvm.Path))
            {
                folder = folderMap[kdvm.Path];
                EstablishParentChildRelationship(folder, kdvm);
            }
            else
            {
                // Takes the next Id and has no Item, so its Item-based properties can only be read
                // once an Item is set.
                folder = new KeyDiskViewModel();
                table.Add(folder);
                folderMap[kdvm.Path] = folder;
                EstablishParentChildRelationship(folder, kdvm);
            }
        }

        /// <summary>
        /// Links both sides; the child is not removed from any earlier parent's Children.
        /// </summary>
        private static void EstablishParentChildRelationship(KeyDiskViewModel parent, KeyDiskViewModel child)
        {
            child.Parent = parent;
            parent.Children.Add(child);
        }

        private static Boolean IsDefinedInFolderMap(KeyDiskViewModel kdvm)
        {
            return folderMap.ContainsKey(kdvm.Path);
        }

        /// <summary>
        /// True for any node with a parent or with children.
        /// </summary>
        private static Boolean IsPartOfContainer(KeyDiskViewModel kdvm)
        {
            return (kdvm.HasParent || kdvm.HasChildren);
        }

        /// <summary>
        /// Depth-first, post-order: descendants are added before their parent, and the start node
        /// itself is not added. For R with child C and grandchild G the list gets G, then C.
        /// </summary>
        internal static void CollectForClear(KeyDiskViewModel kdvm, List<KeyDiskViewModel> toRemove)
        {
            foreach (KeyDiskViewModel tmp in kdvm.Children)
            {
                CollectForClear(tmp, toRemove);
                toRemove.Add(tmp);
            }
        }
        /// <summary>
        /// Climbs to the root first, so passing any node collects its whole tree. The root comes
        /// first, then the post-order descendants: R, G, C for the example above. Null gives an
        /// empty list.
        /// </summary>
        internal static List<KeyDiskViewModel> CollectTreeNodes(KeyDiskViewModel kdvm)
        {
            if (kdvm == null)
            {
                return new List<KeyDiskViewModel>();
            }
            KeyDiskViewModel root = GetRoot(kdvm);
            List<KeyDiskViewModel> toRemove = new List<KeyDiskViewModel>();
            toRemove.Add(root);
            CollectForClear(root, toRemove);
            return toRemove;
        }
        /// <summary>
        /// Removes the entire tree holding the given node from both the key store and Table.
        /// </summary>
        internal static void Clear(KeyDiskViewModel kdvm)
        {
            if (kdvm == null)
            {
                // there is no entry with this id
                return;
            }

            List<KeyDiskViewModel> toRemove = CollectTreeNodes(kdvm);

            foreach (KeyDiskViewModel node in toRemove)
            {
                // Nodes not found in Table are skipped, so KeyStore.Clear is never called for
                // them.
                if (table.Contains(node))
                {
                    KeyStore.Instance.Clear(node.Item);
                    table.Remove(node);
                }
            }
        }

        /// <summary>
        /// Follows Parent links until a node has none.
        /// </summary>
        private static KeyDiskViewModel GetRoot(KeyDiskViewModel kdvm)
        {
            KeyDiskViewModel result = kdvm;
            while (result.Parent != null)
            {
                result = result.Parent;
            }
            return result;
        }
        /// <summary>
        /// Computes the aggregate selection over root entries only: true if all are selected, false
        /// if none are, null if mixed. For the current node, newValue replaces its stored value,
        /// and null counts as unselected.
        /// </summary>
        internal static Boolean? UpdateSelectAllKeyDisks(KeyDiskViewModel current, Boolean? oldValue, Boolean? newValue)
        {
            Boolean allSelected = true;
            Boolean allUnselected = true;

            foreach (KeyDiskViewModel kdvm in KeyDiskViewModel.Table)
            {
                // Child entries are ignored; only roots affect the aggregate.
                if (kdvm.Parent == null)
                {
                    if (current == kdvm)
                    {
                        if (newValue == true)
                        {
                            allUnselected = false;
                        }
                        else
                        {
                            allSelected = false;
                        }
                    }
                    else
                    {
                        if (kdvm.IsSelected == true)
                        {
                            allUnselected = false;
                        }
                        else
                        {
                            allSelected = false;
                        }
                    }
                    // Once both flags are false the answer is fixed as null, so the scan stops
                    // early.
                    if (!allSelected && !allUnselected)
                    { break; }
                }
            }

            if (!allSelected && !allUnselected)
            {
                return null;
            }
            else
            {
                // With no roots both flags stay true, and allSelected is checked first, so the
                // result is true.
                if (allSelected)
                { return true; }
                else if (allUnselected)
                { return false; }
                else
                { return null; }
            }
        }

        /// <summary>
        /// Applies a true or false select-all to every Table entry, children included; null leaves
        /// everything unchanged.
        /// </summary>
        internal static void UpdateKeyDiskViewModel(Boolean? checkAll)
        {
            if (checkAll != null)
            {
                Boolean newValue = (Boolean)checkAll;
                foreach (KeyDiskViewModel kdvm in KeyDiskViewModel.Table)
                {
                    // Compares the backing field, so an entry holding null differs from both true
                    // and false and gets updated.
                    if (kdvm.isSelected != newValue)
                    {
                        // Key and runtime files are also added to or removed from their info
                        // registries; zip and piz only change the flag; Unknown entries are left
                        // untouched.
                        switch (kdvm.Item.Kind)
                        {

                            case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.KeyFile:
                                kdvm.IsSelected = newValue;
                                if (newValue == true)
                                {
                                    InstallationKeyInfo.Add(kdvm);
                                }
                                else
                                {
                                    InstallationKeyInfo.Remove(kdvm);
                                }
                                break;
                            case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.RuntimeFile:
                                kdvm.IsSelected = newValue;
                                if (newValue == true)
                                {
                                    RuntimeLicenseInfo.Add(kdvm);
                                }
                                else
                                {
                                    RuntimeLicenseInfo.Remove(kdvm);
                                }
                                break;
                            case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.ZipFile:
                            case torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.PizFile:
                                kdvm.IsSelected = newValue;
                                break;
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Empties the key store and Table; the folder map and the Id counter keep their contents.
        /// </summary>
        public static void Clear()
        {
            KeyStore.Instance.Clear();
            table.Clear();
        }
        /// <summary>
        /// The new root's descendants are already in Table from the constructor; this appends the
        /// root last.
        /// </summary>
        public static void Add(KeyStoreItem item)
        {
            AddToTable(new KeyDiskViewModel(item));
        }
        /// <summary>
        /// Applies the annotation to each entry whose selection is true and saves its root each
        /// time, so a tree with several selected nodes is written several times.
        /// </summary>
        internal static void SetAnnotationForSelected(string annotation)
        {
            foreach (KeyDiskViewModel kdvm in KeyDiskViewModel.Table)
            {
                if (kdvm.IsSelected == true)
                {
                    kdvm.Annotation = annotation;
                    kdvm.SaveChangesToDisk();
                }
            }
        }
        /// <summary>
        /// Rebuilds the key disk at path from the current selections and returns false on any
        /// failure. The existing file is deleted first, then both merge files are written to a
        /// unique temp folder, and that folder is zipped to path.
        /// </summary>
        public static Boolean MergeKeyDisk(String path)
        {
            Boolean result = true;
            FileInfo theFile = new FileInfo(path);

            try
            {
                if (theFile.Exists)
                {
                    // Resets attributes so a read-only file can still be deleted.
                    theFile.Attributes = FileAttributes.Normal;
                    theFile.Delete();
                }
            }
            catch (Exception e)
            {
                result = false;
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed to delete already existing keydisk file. {0}", path), e, false);
                MessageHandler.Instance.WriteToLogAndDisplay(String.Format(Properties.Resources.LicView_MergeWriteFailed, path), Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
            }

            if (result)
            {
                try
                {
                    DirectoryInfo diDestinationFolder = theFile.Directory;
                    DirectoryInfo diTemp = new DirectoryInfo(System.IO.Path.GetTempPath());
                    Guid tempFolderId = Guid.NewGuid();
                    Boolean keyFileMergeEmpty = false;
                    Boolean licenseFileMergeEmpty = false;
                    // A new GUID-named subfolder under the temp path keeps this merge's files
                    // apart from any others.
                    diTemp = diTemp.CreateSubdirectory(tempFolderId.ToString());
                    // Plain &= does not short-circuit, so the license file merge below still runs
                    // and sets its empty flag even if the key merge fails.
                    result &= MergeKeyFile(diTemp, diDestinationFolder, out keyFileMergeEmpty);
                    result &= MergeLicenseFile(diTemp, diDestinationFolder, out licenseFileMergeEmpty);

                    // Informs the user which parts had nothing selected; the two-empty case is
                    // checked first so it takes precedence.
                    if (keyFileMergeEmpty && licenseFileMergeEmpty)
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_NoneSelected, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
                    }
                    else if (licenseFileMergeEmpty)
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_NoRtLicSelected, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
                    }
                    else if (keyFileMergeEmpty)
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_NoInstKeyLicSelected, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
                    }

                    if (result)
                    {
                        // Zips only when at least one file was written; when both are empty the
                        // result stays true and no new file is created at path.
                        if (!keyFileMergeEmpty || !licenseFileMergeEmpty)
                        {
                            result &= PackFile(path, diTemp, diDestinationFolder);
                        }
                        if (!result)
                        {
                            MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_MergeWriteFileFailed_1, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
                        }

                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_MergeWriteFileFailed_2, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
                    }
                    // Removes the temp folder and everything in it once the merge has finished
                    // without throwing.
                    diTemp.Delete(true);
                }
                catch (Exception e)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create new KeyDisk.", e, true);
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.LicView_MergeWriteFileFailed_3, Properties.Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
                    result = false;
                }
            }
            return result;
        }
        /// <summary>
        /// Zips the temp folder into keyFile without recursion or a filter, so every top-level file
        /// there goes in; empty folders are not created.
        /// </summary>
        private static Boolean PackFile(String keyFile, DirectoryInfo diTemp, DirectoryInfo diDest)
        {
            Boolean result = true;
            try
            {
                FastZip z = new FastZip();
                z.CreateEmptyDirectories = false;
                z.RestoreAttributesOnExtract = true;
                z.RestoreDateTimeOnExtract = true;
                String filter = null;
                z.CreateZip(keyFile, diTemp.FullName, false, filter);
            }
            catch (Exception e)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to zip keydisk files.", e, true);
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Gathers license lines from selected, valid runtime entries, keeping only info rows that
        /// are selected, active and not expired, in Table order.
        /// </summary>
        private static Boolean MergeLicenseFile(DirectoryInfo diTemp, DirectoryInfo diDest, out Boolean isEmpty)
        {
            Boolean result = true;
            isEmpty = false;
            try
            {
                List<String> licFile = new List<String>();

                foreach (KeyDiskViewModel kdvm in Table)
                {
                    if (kdvm.Item.Kind == FileKind.RuntimeFile && kdvm.IsSelected == true && kdvm.Item.Valid)
                    {
                        foreach (RuntimeLicenseInfo info in kdvm.RuntimeInfo)
                        {
                            if (info.IsSelected && info.Item.IsActive && !info.IsExpired)
                            {
                                licFile.Add(info.Item.LicenseFileLine); 
                            }
                        }
                    }
                }

                // With no lines no file is written and isEmpty becomes true; result stays true.
                if (licFile.Count > 0)
                {
                    FileInfo runtimeLicense = new FileInfo(System.IO.Path.Combine(diTemp.FullName, "License.dsp"));
                    using (StreamWriter writer = runtimeLicense.CreateText())
                    {
                        foreach (String line in licFile)
                        {
                            writer.WriteLine(line);
                        }
                        writer.Close();
                    }
                }
                else
                {
                    isEmpty = true;
                    MessageHandler.Instance.WriteToLog(String.Format("Omitted writing runtime licenses file as it is empty."), false);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failed writing runtime license file (license.dsp): {0}", diTemp.FullName), ex, true);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Collects local paths of selected, valid key files and lets the accessor load them
        /// together and save the combined keys.dsp into the temp folder.
        /// </summary>
        private static Boolean MergeKeyFile(DirectoryInfo diTemp, DirectoryInfo diDest, out Boolean isEmpty)
        {
            Boolean result = true;
            isEmpty = false;

            try
            {
                List<String> keys = new List<String>();

                foreach (KeyDiskViewModel kdvm in Table)
                {
                    if (kdvm.Item.Kind == FileKind.KeyFile && kdvm.IsSelected == true && kdvm.Item.Valid)
                    {
                        keys.Add(kdvm.Item.LocalFullPath.FullName);
                    }
                }
                if (keys.Count > 0)
                {
                    InstallationKeyFileAccessor ikfa = new InstallationKeyFileAccessor();
                    // A failed load sets the result to false but leaves isEmpty false, so the
                    // caller shows the write error, not the nothing-selected message.
                    if (ikfa.Load(keys))
                    {
                        ikfa.SaveAs(System.IO.Path.Combine(diTemp.FullName, "keys.dsp"));
                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLog(String.Format("Failed writing keydisk file: '{0}'", diTemp.FullName), true);
                        result = false;
                    }
                }
                else
                {
                    isEmpty = true;
                    MessageHandler.Instance.WriteToLog(String.Format("Omitted writing keydisk file as it is empty."), false);
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(String.Format("Failes writing keydisk file (keys.dsp): {0}", diTemp.FullName), ex, true);
                result = false;
            }
            return result;
        }
        /// <summary>
        /// Builds a pack URI to a PNG in the Resources folder of the InstallationManager assembly
        /// and converts it to an image.
        /// </summary>
        private static ImageSource CreateImageSource(String image)
        {
            String theUri = String.Format("pack://application:,,,/InstallationManager;component/Resources/{0}.png", image);
            return new ImageSourceConverter().ConvertFromString(theUri) as ImageSource;
        }

        /// <summary>
        /// Display text; notifies only when the value changes.
        /// </summary>
        public String Dongles
        {
            get
            {
                return dongles;
            }
            set
            {
                if (dongles != value)
                {
                    dongles = value;
                    OnPropertyChanged("Dongles");
                }
            }
        }

        /// <summary>
        /// Fills display text by file kind. Runtime files get a sorted, comma-joined dongle list,
        /// and key files get a sorted list of distinct release names. A child also copies its text
        /// to its parent, so the parent shows the last child processed. Unknown files get an error
        /// text, and zip or piz files are left as they are.
        /// </summary>
        internal static void AddDisplayInfo(KeyDiskViewModel kdvm)
        {
            if (kdvm.Kind == FileKind.RuntimeFile)
            {
                RuntimeLicenseFileAccessor rtlfa = new RuntimeLicenseFileAccessor();

                // A file that cannot be loaded shows "--" as its dongles.
                if (!rtlfa.TryLoad(kdvm.Item.LocalFullPath.FullName))
                {
                    kdvm.Dongles = "--";
                }
                else
                {
                    StringBuilder sb = new StringBuilder();
                    List<String> tempList = rtlfa.GetDongles();
                    if (tempList.Count > 0)
                    {
                        // Sorted before joining, so dongles ["B", "A"] become "A, B".
                        tempList.Sort();
                        for (int i = 0; i < tempList.Count; i++)
                        {
                            if (i != 0)
                            {
                                sb.Append(", ");
                            }
                            sb.Append(tempList[i]);
                        }
                        kdvm.Dongles = sb.ToString();
                        if (kdvm.Parent == null)
                        {
                            kdvm.Releases = "--";
                        }
                        else
                        {
                            kdvm.Parent.Dongles = kdvm.Dongles;
                        }
                    }
                    else
                    {
                        // A file that loads but lists no dongles shows an empty string and does
                        // not update its parent.
                        kdvm.Dongles = String.Empty;
                    }
                }
            }
            else if (kdvm.Kind == FileKind.KeyFile)
            {
                InstallationKeyFileAccessor ikfa = new InstallationKeyFileAccessor();
                if (ikfa.TryLoad(kdvm.Item.LocalFullPath.FullName))
                {
                    IList<KeyFileItem> ifInfoList = ikfa.KeyFileItems;
                    List<String> tempList = new List<String>();
                    foreach (KeyFileItem ifInfo in ifInfoList)
                    {

                        // Looks up a display name from the build number and version; blank names
                        // and names already in the list are skipped.
                        string releaseDisplayName = ReleasesAccessor.Instance.GetReleaseByCDBuildNumberAndVersion(ifInfo.CdBuildNumber.ToString(), ifInfo.CdVersion);
                        if (!String.IsNullOrWhiteSpace(releaseDisplayName) && !tempList.Contains(releaseDisplayName))
                        {
                            tempList.Add(releaseDisplayName);
                        }
                    }
                    tempList.Sort();
                    StringBuilder sb = new StringBuilder();
                    for (int i = 0; i < tempList.Count; i++)
                    {
                        if (i != 0)
                        {
                            sb.Append(", ");
                        }
                        sb.Append(tempList[i]);
                    }
                    kdvm.Releases = sb.ToString();
                }
                else
                {
                    // An unreadable key file shows "--" as its releases.
                    kdvm.Releases = "--";
                }
                if (kdvm.Parent == null)
                {
                    kdvm.Dongles = "--";
                }
                else
                {
                    kdvm.Parent.Releases = kdvm.Releases;
                }
            }
            else if (kdvm.Kind == FileKind.Unknown)
            {
                kdvm.Releases = String.Format("invalid file: '{0}'", kdvm.FileName);
            }
        }

        /// <summary>
        /// Unlike Dongles this raises no change notification.
        /// </summary>
        public String Releases
        {
            get;
            set;
        }

        public bool HasChildren
        {
            get
            {
                return Children.Count > 0;
            }
        }

        /// <summary>
        /// Summarises what a merge would contain. Selected, valid root entries add a fixed-name
        /// path: key files to licenseKeyFiles, runtime files to runtimeKeyFiles. Every selected,
        /// valid key file, children included, adds its distinct CD names and counts distinct
        /// non-zero build numbers.
        /// </summary>
        internal static void CollectInformationAboutMergedKeyDisk(out Int32 numberOfReleases, out List<string> names, out List<string> runtimeKeyFiles, out List<string> licenseKeyFiles)
        {
            numberOfReleases = 0;
            HashSet<string> diffReleases = new HashSet<string>();
            HashSet<string> diffNames = new HashSet<string>();
            names = new List<string>();
            runtimeKeyFiles = new List<string>();
            licenseKeyFiles = new List<string>();
            foreach (KeyDiskViewModel kdvm in Table)
            {
                if (kdvm.IsSelected == true && kdvm.Item.Valid == true && !kdvm.HasParent)
                {
                    if (kdvm.Item.Kind == torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.KeyFile)
                    {
                        // Joins Path and the file name with a backslash.
                        licenseKeyFiles.Add(kdvm.Path + "\\keys.dsp");
                    }
                    else if (kdvm.Item.Kind == torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.RuntimeFile)
                    {
                        runtimeKeyFiles.Add(kdvm.Path + "\\license.dsp");
                    }
                }
                if (kdvm.Item.Kind == torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.KeyFile && kdvm.IsSelected == true && kdvm.Item.Valid)
                {
                    foreach (InstallationKeyInfo info in kdvm.KeyInfo)
                    {
                        // Infos with a blank build number add neither a name nor a release.
                        if (!String.IsNullOrWhiteSpace(info.CDBuildNo))
                        {
                            if (!diffNames.Contains(info.CDName))
                            {
                                diffNames.Add(info.CDName);
                                names.Add(info.CDName);
                            }
                            // Build number "0" still records the name but is not counted: infos
                            // (A,"12"), (A,"12") and (B,"0") give names A and B and a count of 1.
                            if (info.CDBuildNo != "0")
                            {
                                if (!diffReleases.Contains(info.CDBuildNo))
                                {
                                    diffReleases.Add(info.CDBuildNo);
                                    numberOfReleases++;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns the local paths of all valid runtime license entries, selected or not, in Table
        /// order.
        /// </summary>
        internal static List<string> GetLocalRuntimeLicenseFilePaths()
        {
            List<string> paths = new List<string>();
            foreach (KeyDiskViewModel kdvm in Table)
            {
                if (kdvm.Valid && kdvm.Kind == torneTec.SessionManagerGUI.LicenseKeyStore.FileKind.RuntimeFile)
                {
                    paths.Add(kdvm.Item.LocalFullPath.FullName);
                }
            }
            return paths;
        }
        #endregion HelperMethods

    }
}
