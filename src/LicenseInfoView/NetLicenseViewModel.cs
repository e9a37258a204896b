/*
 * Builds one row per installation set for a network-license editing table, held in a static
 * observable collection that a view binds to. ReadToCache creates each row and calls Init, which
 * checks the installation's runtime license files for network licenses, makes sure a license.dat
 * sits beside each of them, and loads the server name and port from the first one.
 * UpdateNetLicViewModel pushes a select-all choice into the rows, and UpdateSelectAllNetLic
 * derives the select-all tri-state back from them. SetLicServerAndPortForSelected writes new
 * settings through SaveChangesToDisk. Clear must run before ReadToCache is repeated, because rows
 * are only ever appended.
 */
using System.Collections.Generic;
using torneTec.SessionManagerInterfaces;
using System.IO;
using System;
using System.ComponentModel;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.UserMessages;
using System.Collections.ObjectModel;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class NetLicenseViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Private, so rows come only from ReadToCache; a null usesNetworkLicenses makes the first
        /// UsesNetworkLicenses call do the scan.
        /// </summary>
        private NetLicenseViewModel(IInstallationSet installationset)
        {
            this.installationset = installationset;
            this.IsReadOnly = false;
            this.IsNetworkLicense = false;
            this.usesNetworkLicenses = null;
        }

        /// <summary>
        /// Returns true on every path that reaches its end; failures while scanning are logged, not
        /// reported in the result.
        /// </summary>
        public bool Init()
        {
            IEnumerable <string> licFilePaths = this.installationset.LicenseFilePaths;
            if (UsesNetworkLicenses())
            {
                try
                {
                    foreach (string currLicPath in licFilePaths)
                    {
                        // A file at C:\Inst\Lic\rt.lic maps to C:\Inst\Lic\license.dat; two
                        // license files in one directory add that same path twice.
                        string licDatPath    = System.IO.Path.GetDirectoryName(currLicPath);
                               licDatPath    = System.IO.Path.Combine(licDatPath, "license.dat");

                        if (File.Exists(licDatPath))
                        {
                            string tmpLicServName    = string.Empty;
                            string readServerName;
                            string readServerPort;
                                   // Only the read's success matters here; a license.dat that
                                   // fails to parse is replaced by one with empty server name and
                                   // port.
                                   if (false == NetLicenseFileAccessor.Read(licDatPath, out readServerName, out tmpLicServName, out readServerPort))
                                   {
                                        MessageHandler.Instance.WriteToLog(string.Format("License.dat syntax error - erasing old - creating empty new: {0}", licDatPath), true); // log as Error (not Debug) to aid support and ease problem reports
                                        NetLicenseFileAccessor.Write(licDatPath, string.Empty, string.Empty);
                                   }
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog(string.Format("Create empty license.dat: {0}", licDatPath), false);
                            NetLicenseFileAccessor.Write(licDatPath, string.Empty, string.Empty);
                        }

                        // Every path is kept so that SaveChangesToDisk writes to all of them, not
                        // just the first.
                        this.licPaths.Add(licDatPath);
                    }
                }
                catch (Exception exc)
                {
                    // An exception ends the loop, so licPaths holds only the files handled before
                    // it.
                    MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to read network licenses for installation set: {0},{1}", installationset.DisplayName,installationset.RootDirectory), exc ,true); 
                }
            }

            // There are three states. Without network licenses the row is read-only, shows hash
            // marks and has a null IsSelected. With network licenses but an unreadable first
            // license.dat it is read-only, shows dashes and is also null. Otherwise it is
            // editable, unselected and shows the stored values. A null IsSelected keeps the row
            // out of select-all counting and bulk writes.
            if (false == this.UsesNetworkLicenses())
            {
                this.IsSelected = null;
                this.IsNetworkLicense = false;
                this.IsReadOnly = true;
                this.LicenseServerName = "#####";
                this.LicenseServerPort = "#####";
            }
            else
            {
                string tmpLicServName = string.Empty;
                string serverName;
                string serverPort;
                // Only the first collected license.dat supplies the displayed values; every save
                // writes these same values to all the others.
                if (false == NetLicenseFileAccessor.Read(licPaths[0], out serverName, out tmpLicServName, out serverPort))
                {
                    this.IsSelected = null;
                    this.IsNetworkLicense = true;
                    this.IsReadOnly = true;
                    this.LicenseServerName = "-----";
                    this.LicenseServerPort = "-----";
                }
                else
                {
                    this.IsSelected = false;
                    this.IsNetworkLicense = true;
                    this.IsReadOnly = false;
                    this.LicenseServerName = serverName;
                    this.LicenseServerPort = serverPort;
                }
            }

            return true;
        }

        /// <summary>
        /// Scans once and caches the answer, so Init and ToolTip share one result per row. The
        /// answer is true at the first file that loads and contains network licenses; files that
        /// fail to load are skipped, and no files give false.
        /// </summary>
        private bool UsesNetworkLicenses()
        {
            if (false == usesNetworkLicenses.HasValue)
            {
                usesNetworkLicenses = false;
                IEnumerable<string> licFilePaths = this.installationset.LicenseFilePaths;
                bool breakLoop = false;

                foreach (string licFilePath in licFilePaths)
                {
                    RuntimeLicenseFileAccessor rlfa = new RuntimeLicenseFileAccessor();
                    if (rlfa.TryLoad(licFilePath))
                    {
                        if (rlfa.ContainsNetworkLicenses())
                        {
                            usesNetworkLicenses = true;
                            break;
                        }
                    }

                    if (breakLoop)
                    {
                        break;
                    }

                }
            }

            return usesNetworkLicenses.Value;
        }

        /// <summary>
        /// Appends without clearing, so a second call without Clear duplicates every row; the
        /// result is the AND of all Init results.
        /// </summary>
        internal static bool ReadToCache(ISessionManager sessionManager)
        {
            List<IInstallationSet> sorted = new List<IInstallationSet>(sessionManager.InstallationSets);
            bool returnValue = true;
            foreach (IInstallationSet installationSet in sorted)
            {
                NetLicenseViewModel nlvm = new NetLicenseViewModel(installationSet);
                    returnValue &= nlvm.Init();

                table.Add(nlvm);
            }

            return returnValue;
        }

        /// <summary>
        /// A null (indeterminate) value changes nothing; only network-license rows are touched, so
        /// rows Init left at null stay null.
        /// </summary>
        public static void UpdateNetLicViewModel(bool? selectAll)
        {           
            if (false == selectAll.HasValue) 
            { 
                return; 
            }

            foreach (NetLicenseViewModel model in Table)
            {
                if (model.IsNetworkLicense)
                {
                    model.IsSelected = selectAll.Value;
                }
            }            
        }

        /// <summary>
        /// Uses newVal for the changed row instead of its stored IsSelected, and skips non-network
        /// rows and rows whose selection is null. Example: the changed row goes to true, a second
        /// row is true and a third is false. The first two clear deselectAll and the third clears
        /// selectAll, so null is returned. All true gives true, all false gives false, and no
        /// counted rows gives true.
        /// </summary>
        public static bool? UpdateSelectAllNetLic(NetLicenseViewModel model, bool? oldVal, bool? newVal)
        {
            if (false == newVal.HasValue)
            {
                return null;
            }

            bool selectAll = true;
            bool deselectAll = true;

            foreach (NetLicenseViewModel viewModel in Table)
            {
                if (false == viewModel.IsNetworkLicense)
                {
                    continue;
                }

                if (viewModel == model)
                {
                    if (newVal == true)
                    {
                        deselectAll = false;
                    }
                    else
                    {
                        selectAll = false;
                    }
                }
                else
                {
                    if (false == viewModel.IsSelected.HasValue)
                    {
                        continue;
                    }

                    if (true == viewModel.IsSelected)
                    {
                        deselectAll = false;
                    }
                    else
                    {
                        selectAll = false;
                    }
                }


                // Once both a checked and an unchecked row have been seen the state is mixed, so
                // the scan stops early.
                if (selectAll == false && deselectAll == false)
                {
                    return null;
                }
             }
             
            return selectAll;
        }

        public string InstallationName
        {
            get
            {
                return installationset.DisplayName;
            }
        }

        /// <summary>
        /// Null marks a row that Init made unselectable; PropertyChanged fires only on an actual
        /// change.
        /// </summary>
        public bool? IsSelected
        {
            get
            {
                return this.isSelected;
            }
            set
            {
                if (value != this.isSelected)
                {
                    this.isSelected = value;
                    OnPropertyChanged("IsSelected");
                }
            }
        }

        public string InstallationRoot
        {
            get { return installationset.RootDirectory; }
        }    

        public string LicenseServerName
        {
            get { return this.licenseServerName; }
            set
            {
                if (value != this.licenseServerName)
                {
                    this.licenseServerName = value;
                    OnPropertyChanged("LicenseServerName");
                }
            }
        }


        public string LicenseServerPort
        {
            get { return this.licenseServerPort; }
            set
            {
                if (value != this.licenseServerPort)
                {
                    this.licenseServerPort = value;
                    OnPropertyChanged("LicenseServerPort");
                }
            }
        }


        public static ObservableCollection<NetLicenseViewModel> Table
        {
            get
            {
                return table;
            }
        }


        /// <summary>
        /// These auto-properties raise no PropertyChanged, so a view picks up later changes only
        /// when it reads them again.
        /// </summary>
        public bool IsReadOnly
        {
            get;
            set;
        }


        public bool IsNetworkLicense
        {
            get;
            set;
        }


        /// <summary>
        /// Depends on the cached check, so the text stays fixed once UsesNetworkLicenses has run.
        /// </summary>
        public string ToolTip
        {
            get
            {
                if (UsesNetworkLicenses())
                {
                    return "Enter the license servers name and port here. To edit multiple installations at one time select the installations first.";
                }
                else
                {
                    return "License server settings cannot be edited for this installation. Possible reasons are e.g. that network licenses are not available (have not been installed) for this installation set or (network) licenses are not required at all.";
                }
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;



        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// A failed write is logged and the remaining license.dat files are still written with the
        /// same values.
        /// </summary>
        internal static void SaveChangesToDisk(NetLicenseViewModel nlvm)
        {
            string serverName = nlvm.LicenseServerName;
            string serverPort = nlvm.LicenseServerPort;
            foreach (string licDatPath in nlvm.licPaths)
            {
                if (false == NetLicenseFileAccessor.Write(licDatPath, serverName, serverPort))
                {
                    MessageHandler.Instance.WriteToLog(string.Format("Failed writing license.dat: {0}, {1}, {2}", licDatPath, serverName, serverPort), true); // log as Error (not Debug) to aid support and ease problem reports
                }
            }
        }

        public static void Clear()
        {
            table.Clear();
        }


        /// <summary>
        /// Only rows whose IsSelected is exactly true are updated; each is saved to disk at once,
        /// not batched.
        /// </summary>
        internal static void SetLicServerAndPortForSelected(string serverName, string serverPort)
        {
            foreach (NetLicenseViewModel currRow in table)
            {
                if (true == currRow.IsSelected)
                {
                    currRow.LicenseServerName = serverName;
                    currRow.LicenseServerPort = serverPort;
                    NetLicenseViewModel.SaveChangesToDisk(currRow);
                }
            }
        }

        
        private IInstallationSet installationset          = null;
        private bool?            isSelected               = false;
        private string           licenseServerName        = string.Empty;
        private string           licenseServerPort        = string.Empty;
        /// <summary>
        /// Filled by Init; its first entry feeds the display and all entries are written on save.
        /// </summary>
        private List<string>     licPaths                 = new List<string>();
        private bool?            usesNetworkLicenses      = null;
        /// <summary>
        /// Shared by every row and caller; ReadToCache appends to it and Clear empties it.
        /// </summary>
        private static ObservableCollection<NetLicenseViewModel> table = new ObservableCollection<NetLicenseViewModel>();
     }
}
