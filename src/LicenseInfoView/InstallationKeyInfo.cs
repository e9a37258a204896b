/*
 * Builds one shared, bindable table of installation-key rows. Add parses the key file behind a
 * KeyDiskViewModel and creates one row per key-file item. It records each row both in the static
 * Table and in that view model's KeyInfo list, so Remove can later take out exactly those rows.
 * Each row reads its columns from the view model and the parsed item when asked.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Holds a name, an annotation and a date, with no behaviour of its own.
    /// </summary>
    public class ConfigurationInfo
    {
        private string name;
        private string annotation;
        private DateTime date;

        public string Name { get => name; set => name = value; }
        public string Annotation { get => annotation; set => annotation = value; }
        public DateTime Date { get => date; set => date = value; }
    }
    public class InstallationKeyInfo
    {
        public static ObservableCollection<InstallationKeyInfo> Table
        {
            get
            {
                return table;
            }
        }
        public static void Clear() { table.Clear(); }
        internal static void Remove(KeyDiskViewModel kdvm)
        {
            foreach (InstallationKeyInfo item in kdvm.KeyInfo)
            {
                Table.Remove(item);
            }
            kdvm.KeyInfo.Clear();
        }

        internal static void Add(KeyDiskViewModel kdvm)
        {
            // Clears this view model's earlier rows first, so calling Add again for the same file
            // does not list it twice.
            Remove(kdvm);
            System.IO.FileInfo fi = kdvm.Item.LocalFullPath;
            FileAccessor.InstallationKeyFileAccessor ikfa = new FileAccessor.InstallationKeyFileAccessor();
            // When the file cannot be parsed, the failure is logged and nothing is added, so after
            // the earlier Remove this view model has no rows.
            if (!ikfa.TryLoad(fi.FullName))
            {
                UserMessages.MessageHandler.Instance.WriteToLog("Failed parsing keyfile: " + fi.FullName, true);
            }
            else
            {
                foreach (var kfi in ikfa.KeyFileItems)
                {
                    InstallationKeyInfo ikei = new InstallationKeyInfo(kdvm, kfi);
                    Table.Add(ikei);
                    kdvm.KeyInfo.Add(ikei);
                }
            }
        }
        KeyDiskViewModel kdvm;
        FileAccessor.KeyFileItem kfi;
        static ObservableCollection<InstallationKeyInfo> table = new ObservableCollection<InstallationKeyInfo>();
        private InstallationKeyInfo(KeyDiskViewModel kdvm, FileAccessor.KeyFileItem item)
        {
            this.kdvm = kdvm;
            this.kfi = item;
        }
        public string Filename { get { return this.kdvm.Path; } }
        public string KeyName { get { return this.kfi.KeyName; } }
        public string Product { get { return "TBD AlexM"; } }
        public string Version { get { return this.kfi.Version; } }
        public string CDBuildNo { get { return this.kfi.CdBuildNumber.ToString(); } }
        public string CDVersion { get { return this.kfi.CdVersion; } }
        public string CDName { get { return DetermineInstallationSetName(); } }
        /// <summary>
        /// Looks up the release through the releases accessor on every read of CDName, passing the
        /// build number as text together with the CD version.
        /// </summary>
        private string DetermineInstallationSetName()
        {
            string result = FileAccessor.ReleasesAccessor.Instance.GetReleaseByCDBuildNumberAndVersion(kfi.CdBuildNumber.ToString(), kfi.CdVersion);
            return result;
        }
    }
}
