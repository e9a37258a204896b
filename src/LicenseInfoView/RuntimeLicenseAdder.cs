using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    internal static class RuntimeLicenseAdder
    {
        /// <summary>
        /// For each installation set and each license file, this prepares a working copy, renews
        /// licenses from it and adds them to every license file of the set. Two sets and three
        /// files give six passes.
        /// </summary>
        internal static bool RenewAndAddLicenses(List<string> selectedLicenseIDs,
                                                  List<IInstallationSet> selectedInstallationSets,
                                                  List<string> licenseFiles,
                                                  RuntimeLicenseViewModel.RenewAndAddStrategy strategy,
                                                  ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            bool success = true;

            string newLicenseFilePath;
            foreach (IInstallationSet instSet in selectedInstallationSets)
            {
                foreach (string licenseFilePath in licenseFiles)
                {
                    if (false == RuntimeLicFileCopyCreator.PrepareWorkingCopy(licenseFilePath, out newLicenseFilePath))
                    {
                        // Changes from earlier passes stay in place.
                        return false;                     // Stop early: no sense in going on here.
                    }
                
                    // &= keeps going after a failure, and the result reports whether any step
                    // failed.
                    success &= RuntimeLicensePromoter.RenewLicensesByFileImpl(selectedLicenseIDs, newLicenseFilePath, rtLicVmItems);

                    foreach (string source in instSet.LicenseFilePaths)
                    {
                        success &= AddLicensesByFileImpl(strategy, newLicenseFilePath, source, instSet, selectedLicenseIDs, rtLicVmItems);
                    }
                    
                    // Runs once per set and file pair.
                    RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();          // the stuff put in place in RenewLicensesByFileImpl and AddLicensesByFileImpl will take care of this task AFTER writeback.

                }
            }

            return success;
        }

        /// <summary>
        /// Returns the RuntimeLicenseViewModel items from the given collection bound to the sessionmanager gui list view
        /// that have the same licenseFilePath property (=> Location in the gui).
        /// </summary>
        private static List<RuntimeLicenseViewModel> GetRuntimeLicensesContainedByFile(string licenseFilePath, ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            List<RuntimeLicenseViewModel> containedInSameFile = new List<RuntimeLicenseViewModel>();
            foreach (var item in rtLicVmItems)
            {
                // The Location match ignores case under the current culture.
                if (item.Location.Equals(licenseFilePath, System.StringComparison.CurrentCultureIgnoreCase))
                {
                    containedInSameFile.Add(item);
                }
            }
            return containedInSameFile;
        }

        /// <summary>
        /// Adds licenses(RuntimeLicenseItems) to the given licenese.dat, that are seen as valid and don't exist in the given license.dat.
        /// A licenese(RuntimeLicenseItem) is defined as not existing in the given license.dat, if a license with the same serial number
        /// already exist in the same installation set.
        /// </summary>
        private static bool AddLicensesByFileImpl(RuntimeLicenseViewModel.RenewAndAddStrategy strategy, string newLicenseFilePath, string licenseFilePath, IInstallationSet instSet, List<string> selectedLicenseIDs, ObservableCollection<RuntimeLicenseViewModel> rtLicVmItems)
        {
            bool success = true;

            // Initialize necessary information in order to be able to add licenses from the list in sessionmanager gui.
            List<RuntimeLicenseViewModel> containedByFile = GetRuntimeLicensesContainedByFile(licenseFilePath, rtLicVmItems);
            RuntimeLicenseFileAccessor sourceRlfa = new RuntimeLicenseFileAccessor();

            // Licenses are read from the working copy, not from the original file.
            if (sourceRlfa.TryLoad(newLicenseFilePath))
            {
                sourceRlfa.RemoveDuplicates();  // Promotion might generate duplicate entries. Supress them when importing => they were a bug in earlier versions which created trouble.

                RuntimeLicenseLookup licLookUp = new RuntimeLicenseLookup();
                licLookUp.Fill(containedByFile);

                AddLicensesAccordingStrategy(instSet, licenseFilePath, containedByFile,  sourceRlfa, licLookUp, strategy, selectedLicenseIDs);

            }
            else
            {
                MessageHandler.Instance.WriteToLog(string.Format("Adding licenses failed for file '{0}'", newLicenseFilePath), true); // log as Error (not Debug) to aid support and ease problem reports
            }
            return success;
        }

        /// <summary>
        /// Appends to the target file the selected, valid, unexpired licenses from the working copy
        /// that aren't already present, following the strategy.
        /// </summary>
        private static void AddLicensesAccordingStrategy(IInstallationSet instSet,
                                                           string licenseFilePath,
                                                           List<RuntimeLicenseViewModel> containedByFile,
                                                           RuntimeLicenseFileAccessor rlfa,
                                                           RuntimeLicenseLookup map,
                                                           RuntimeLicenseViewModel.RenewAndAddStrategy strategy,
                                                           List<string> selectedLicenseIDs)
        {
            bool success = true;

            RuntimeLicenseFileAccessor containedByFilefa = null;

            // The accessor of an existing row is reused, so additions go into the same object
            // those rows share. Only when the file has no rows is it loaded again from disk.
            if (0 < containedByFile.Count)
            {
                containedByFilefa = containedByFile[0].Accessor;
            }
            else
            {
                containedByFilefa = new RuntimeLicenseFileAccessor();
                success = containedByFilefa.TryLoad(licenseFilePath);
            }

            if(success)
            {
                IList<RuntimeLicenseItem> rtLicItems = rlfa.RuntimeLicenseItems;

                // Add missing licenses                
                foreach (RuntimeLicenseItem item in rtLicItems)
                {
                    string name                   = item.Name;
                    string version                = item.Version;
                    string dongleNumber           = item.DongleNumber;
                    string typeAsString           = item.TypeAsString;
                    string expirationDate         = item.ExpirationDate;

                    // Only dongle numbers the user selected are considered.
                    if (false == selectedLicenseIDs.Contains(dongleNumber))                     // not selected for adding by user select dialog
                    {
                        continue;
                    }

                    switch(strategy)
                    {
                        // Adds only where the file already holds the same name and version. For
                        // example, with A 2 installed, A 2 on a new dongle is added and B 1 is
                        // skipped.
                        case RuntimeLicenseViewModel.RenewAndAddStrategy.AddAccordingInstalledLicense:
                            if (item.Valid && !item.IsExpired)
                            {
                                if (map.Exists(name, version))
                                {
                                    if (false == map.Exists(name, version, dongleNumber, typeAsString, expirationDate))
                                    {
                                        RuntimeLicenseViewModel runtimeLicenseInfo = RuntimeLicenseViewModel.AddContent(instSet, containedByFilefa, item);    // Create the info for the added Installation Set runtime license.
                                        // Recording the new entry stops a duplicate in the working
                                        // copy from being added twice in one pass.
                                        map.Add(name, version, dongleNumber, typeAsString, expirationDate, runtimeLicenseInfo);
                                    }
                                }
                            }
                            break;
                        // Adds any valid, unexpired item unless all five fields already match an
                        // entry.
                        case RuntimeLicenseViewModel.RenewAndAddStrategy.ForceAddAll:
                            if (item.Valid && !item.IsExpired)
                            {
                                if (false == map.Exists(name, version, dongleNumber, typeAsString, expirationDate))
                                {
                                    RuntimeLicenseViewModel runtimeLicenseInfo = RuntimeLicenseViewModel.AddContent(instSet, containedByFilefa, item);            // Create the info for the added Installation Set runtime license.
                                    map.Add(name, version, dongleNumber, typeAsString, expirationDate, runtimeLicenseInfo);
                                }
                            }
                            break;
                        // An unknown strategy is logged once for each item and nothing is added.
                        default:
                            MessageHandler.Instance.WriteToLog("Unknown strategy when adding licenses: " + strategy.ToString() + " " + licenseFilePath,true);
                            break;
                    }
                }

            }
            else
            {
                MessageHandler.Instance.WriteToLog("Failed parsinging license file for add and renew: " + licenseFilePath, true); // log as Error (not Debug) to aid support and ease problem reports
            }
        }



    }
}
