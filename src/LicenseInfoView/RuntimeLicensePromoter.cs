using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// Implements the license renewal.
    /// </summary>
    internal static class RuntimeLicensePromoter
    {
        /// <summary>
        /// Renews the licenses of the supplied file.
        /// </summary>
        /// <param name="filePath">The file.</param>
        /// <param name="rtLicVmItems">The licenses.</param>
        /// <returns>Success or not.</returns>
        internal static bool RenewLicensesByFile(string filePath, ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            string workingCopyPath;
            // Renewal reads the replacement licenses from a working copy in the temp folder, never
            // from the supplied file itself.
            if (!RuntimeLicFileCopyCreator.PrepareWorkingCopy(filePath, out workingCopyPath))
            {
                return false;
            }
            else
            {
                // A null filter makes every non-permanent license in the table a candidate.
                bool success = RenewLicensesByFileImpl(null, workingCopyPath, rtLicVmItems);
                // The clone is refreshed whether or not the renewal succeeded.
                RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
                return success;
            }
        }

        /// <summary>
        /// Renews the licenses of the key store.
        /// </summary>
        /// <param name="rtLicVmItems">The licenses.</param>
        /// <returns>Success or not.</returns>
        internal static bool RenewLicensesByKeyStore(ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            IList<KeyStoreItem> allkeys = KeyStore.Instance.Items; 

            bool success =  true;
            
            // iterate through the items of the key store
            foreach (var key in allkeys)
            {
                // Valid runtime files are read straight from their local path, without a working
                // copy.
                if (key.Valid && key.Kind == FileKind.RuntimeFile)
                {
                    RenewLicensesByFileImpl(null, key.LocalFullPath.FullName, rtLicVmItems);
                }
                // if this key represents a folder:
                if (key.Items != null && key.Items.Item != null && key.Items.Item.Count > 0)
                {
                    // iterate all items of the key
                    foreach (var keyItem in key.Items.Item)
                    {
                        if (keyItem.Valid && keyItem.Kind == FileKind.RuntimeFile)
                        {
                            RenewLicensesByFileImpl(null, keyItem.LocalFullPath.FullName, rtLicVmItems);
                        }
                    }
                }
            }

            RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
            return success;
        }

        /// <summary>
        /// Implements the renewal of the supplied licenses.
        /// </summary>
        /// <param name="filterLicenseIDs">The ids of the licenses to renew.</param>
        /// <param name="licenseFilePath">The path of the file containing the replacement licenses.</param>
        /// <param name="rtLicVmItems">The licenses to be renewed.</param>
        /// <returns>If the renewal was successful.</returns>
        internal static bool RenewLicensesByFileImpl(List<string> filterLicenseIDs, string licenseFilePath,
            ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            bool success = true;    
            List<RuntimeLicenseViewModel> toRenew = new List<RuntimeLicenseViewModel>();
            // Permanent licenses are never collected, so they are never renewed.
            CollectLicensesToRenew(filterLicenseIDs, toRenew, rtLicVmItems);
            
            // When there is nothing to renew, the file is never loaded and the result stays true.
            if (toRenew.Count > 0)
            {
                success = RenewLicensesByFile(licenseFilePath, toRenew);
            }
            return success;
        }

        /// <summary>
        /// This overload takes a List, which keeps overload resolution away from the public method
        /// that takes an ObservableCollection.
        /// </summary>
        private static bool RenewLicensesByFile(string licenseFilePath, List<RuntimeLicenseViewModel> toRenew)
        {
            bool success = true;

            RuntimeLicenseFileAccessor runtimeFileAccessor = new RuntimeLicenseFileAccessor();

            if (runtimeFileAccessor.TryLoad(licenseFilePath))
            {
                // remove duplicate licenses
                runtimeFileAccessor.RemoveDuplicates();

                IList<RuntimeLicenseItem> rtLics = runtimeFileAccessor.RuntimeLicenseItems;
                // The dictionary uses the default comparer, so names are matched case-sensitively
                // here.
                Dictionary<string, List<RuntimeLicenseItem>> newLicsByName = new Dictionary<string, List<RuntimeLicenseItem>>();
                
                // store all valid replacement licenses in lists keyed by license name
                foreach (var lic in rtLics)
                {
                    // Only valid licenses that are permanent or not yet expired can replace one in
                    // the table.
                    if (lic.Valid && (lic.IsPermanent || !lic.IsExpired))
                    {
                        List<RuntimeLicenseItem> l;
                        if (!newLicsByName.ContainsKey(lic.Name))
                        {
                            l = new List<RuntimeLicenseItem>();
                            newLicsByName.Add(lic.Name, l);
                            l.Add(lic);                            
                        }
                        else
                        {
                            newLicsByName[lic.Name].Add(lic);                            
                        }
                    }
                }

                // when there are any replacement licenses
                if (newLicsByName.Keys.Count > 0)
                {
                    // perform the renewal for all licenses to be renewed, i.e. that are stored here in toRenew                    
                    foreach (var v in toRenew)
                    {                        
                        // Licenses whose name does not occur in the file keep their current
                        // content.
                        if (newLicsByName.ContainsKey(v.License.Name))   // license occurs in replacement file
                        {
                            // try to upgrade the current in view license
                            // to one of the new licenses with the same name in the replacement file
                            RenewAndUpdateViewModel(v, newLicsByName[v.License.Name]);                            
                        }
                    }

                    // update the RCP/HIL license file clone
                    RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
                }                
            }
            else
            {
                success = false;
                // A file that cannot be loaded is logged, and no license is changed.
                MessageHandler.Instance.WriteToLog(String.Format("Renew of licenses failed for file '{0}'", 
                    licenseFilePath), true);
            }
            return success;
        }

        /// <summary>
        /// With a filter, only licenses whose dongle number exactly matches one of the IDs are
        /// collected.
        /// </summary>
        private static void CollectLicensesToRenew(List<string> filterLicenseIDs, List<RuntimeLicenseViewModel> toRenew, ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            foreach (var rtlvm in rtLicVmItems)
            {
                if (!rtlvm.License.IsPermanent)
                {
                    if (filterLicenseIDs == null)
                    {
                        toRenew.Add(rtlvm);
                    }
                    else// filter licenses to renew by selected device
                    {
                        if (filterLicenseIDs.Contains(rtlvm.License.DongleNumber))
                        {
                            toRenew.Add(rtlvm);
                        }
                    }
                }
            }
        }

        private static void RenewAndUpdateViewModel(RuntimeLicenseViewModel rtlvm, List<RuntimeLicenseItem> items)
        {
            // The license is read once before the loop, so every candidate is compared with the
            // same object.
            var license = rtlvm.License;
            foreach (var item in items)
            {
                // try to upgrade the current in view license
                // to one of the new licenses with the same name in the replacement file
                if (license.IsOtherIdenticalButStronger(item))
                {
                    // Each stronger candidate triggers an update, and with several matches each is
                    // applied in turn. The row is only queued here; the table changes in
                    // TriggerUIUpdates.
                    rtlvm.UpdateContent(item) ;
                }
            }
        }

    }
}
