/*
 * Builds a shared, observable table of runtime license rows, one per license item in each key
 * disk's runtime license file, and decides which rows count as selected. Add(kdvm) first calls
 * Remove(kdvm), which drops that disk's earlier rows from both the shared Table and
 * kdvm.RuntimeInfo. It then loads the file through RuntimeLicenseFileAccessor and appends one row
 * per item to both lists. After every successful load, AutoSelect recomputes IsSelected over the
 * whole table, so rows from all disks compete with each other. Row properties read through to the
 * wrapped RuntimeLicenseItem and the owning key disk view model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using System.IO;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.FileAccessor;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    /// <summary>
    /// One table row: a license item paired with the key disk it was read from. Instances are
    /// created only by Add.
    /// </summary>
    public class RuntimeLicenseInfo
    {
        #region member
        /// <summary>
        /// The owning key disk supplies Filename and holds this row in its RuntimeInfo list,
        /// alongside the shared Table.
        /// </summary>
        private KeyDiskViewModel kdvm;
        private RuntimeLicenseItem rli;

        private string remarks;
        private bool isSelected;
        #endregion
        #region static / factory / auto select / single instance
        /// <summary>
        /// Shared by every key disk. Each row is in this collection and also in its own disk's
        /// RuntimeInfo list, and Add and Remove keep the two in step.
        /// </summary>
        private static ObservableCollection<RuntimeLicenseInfo> table = new ObservableCollection<RuntimeLicenseInfo>();
        public static ObservableCollection<RuntimeLicenseInfo> Table
        {
            get
            {
                return table;
            }
        }

        /// <summary>
        /// Empties only the shared table. Rows stay in each key disk's RuntimeInfo until Remove or
        /// Add is called for that disk.
        /// </summary>
        public static void Clear()
        {
            table.Clear();
        }
        #endregion
        /// <summary>
        /// Private ctor should not be called from oustide this class. Please use
        /// appropriate factory-method of this class
        /// </summary>
        private RuntimeLicenseInfo(KeyDiskViewModel kdvm, RuntimeLicenseItem item)
        {
            this.kdvm = kdvm;
            this.rli = item;
        }

        internal RuntimeLicenseItem Item
        {
            get
            {
                return rli;
            }
        }

        /// <summary>
        /// Takes a disk's rows out of the shared table by reference, then empties the disk's own
        /// list. A disk with no rows leaves the table unchanged.
        /// </summary>
        internal static void Remove(KeyDiskViewModel kdvm)
        {
            foreach (RuntimeLicenseInfo rlib in kdvm.RuntimeInfo)
            {
                RuntimeLicenseInfo.Table.Remove(rlib);
            }
            kdvm.RuntimeInfo.Clear();
        }

        internal static void Add(KeyDiskViewModel kdvm)
        {
            // Clearing the earlier rows first means reloading the same disk replaces its rows
            // instead of listing them twice. If the load then fails, the disk is left with no
            // rows.
            Remove(kdvm);
            FileInfo filename = kdvm.Item.LocalFullPath;
            var accessor = new RuntimeLicenseFileAccessor();
            // On a failed load only a log entry is written and AutoSelect is skipped, so the
            // selections of other disks' rows stay as they were.
            if (false == accessor.TryLoad(filename.FullName))
            {
                MessageHandler.Instance.WriteToLog(string.Format("Failed loading runtime license file: {0}", filename.FullName), true); 
            }
            else 
            {
                foreach (var li in accessor.RuntimeLicenseItems)
                {
                    var rlib = new RuntimeLicenseInfo(kdvm, li);
                    RuntimeLicenseInfo.Table.Add(rlib);
                    kdvm.RuntimeInfo.Add(rlib);
                }
                // Runs over the whole table, not just this disk's new rows. A newly loaded row can
                // therefore take the selection from another disk's row with the same name,
                // version, dongle and type.
                AutoSelect();
            }
        }

        /// <summary>
        /// spec: 1) if license type is permanent license -> auto select
        ///       2) later expiration date gets earlier expiration date
        /// steps: 1) sort
        ///        2) select first entries
        /// </summary>
        private static void AutoSelect()
        {
            /*
             * mapByName[name]
             * mapByName[name][version]
             * mapByName[name][version][dongle]
             * mapByName[name][version][dongle][type]
             * => RuntimeLicenseInfo
             */
            Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>> mapByName
                = new Dictionary<string, Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>>();

            // Walks rows in table order. Within each (name, version, dongle, type) group, the
            // first eligible row becomes current, and later rows may replace it by the rules
            // below.
            foreach(RuntimeLicenseInfo l in Table)
            {
                // The reset comes before the eligibility checks, so expired and inactive rows
                // always end up unselected and never enter the map.
                l.IsSelected = false;
                if (l.IsExpired)
                {
                    continue;
                }
                if (l.Item.IsActive == false)
                {
                    continue;
                }

                //1) is there an entry for this license name?
                if( false == mapByName.ContainsKey(l.LicenseName))
                {
                    mapByName[l.LicenseName] = new Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>>();
                }
                Dictionary<string, Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>> mapByVersion = mapByName[l.LicenseName];
                //2) is there an entry for this license (name, version) combination
                if( false == mapByVersion.ContainsKey(l.Version))
                {
                    mapByVersion[l.Version] = new Dictionary<string, Dictionary<string, RuntimeLicenseInfo>>();
                }
                Dictionary<string, Dictionary<string, RuntimeLicenseInfo>> mapByDongle =  mapByVersion[l.Version];
                //3) is there an entry for this license (name, version, dongle) combination
                if( false == mapByDongle.ContainsKey(l.DongleNumber))
                {
                    mapByDongle[l.DongleNumber] = new Dictionary<string, RuntimeLicenseInfo>();
                }
                Dictionary<string, RuntimeLicenseInfo> mapByType = mapByDongle[l.DongleNumber];
                //4) is there an entry for this license (name, version, dongle, type) combination
                if( false == mapByType.ContainsKey(l.Type))
                {
                    mapByType[l.Type] = l;
                }
                // Either l itself, just stored as the first of its group, or the row chosen so far
                // for that group.
                RuntimeLicenseInfo type = mapByType[l.Type];

                if (type == l)
                {
                    l.IsSelected = true;
                }
                else
                {
                    // A permanent current row is never replaced, so among several permanent rows
                    // the first in table order stays selected.
                    if (type.IsPermanent)
                    {
                        continue;
                    }
                    // A permanent newcomer replaces any dated or undated current row.
                    if (l.IsPermanent)
                    {
                        SetNewItemAsCurrent(l, mapByType, type);
                    }
                    else 
                    {
                        // if both non permanent
                        DateTime? expirationDateType = type.ExpirationDateAsDateTime;
                        DateTime? expirationDateL = l.ExpirationDateAsDateTime;
                        // When both rows carry a date, the later one wins: a current row ending on
                        // day 10 loses to a newcomer ending on day 20, and equal dates keep the
                        // current row. An undated current row loses to a dated newcomer, while a
                        // dated current row beats an undated one, and if neither has a date the
                        // current row stays.
                        if ((expirationDateType.HasValue) && (expirationDateL.HasValue))
                        {
                            // if both are non-null select item with later expiration date
                            if ((expirationDateType.HasValue) && (expirationDateL.HasValue))
                            {
                                if (expirationDateType < expirationDateL)
                                {
                                    // l is new item
                                    SetNewItemAsCurrent(l, mapByType, type);
                                }
                            }
                        }
                        else if ((false == expirationDateType.HasValue) && (expirationDateL.HasValue))
                        {
                            // type (the current one) does not have an expiration date, but l does
                            SetNewItemAsCurrent(l, mapByType, type);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves the selection within one group: clears the old row's flag, sets the new row's
        /// flag, and stores the new row under its type key so later rows are compared against it.
        /// </summary>
        private static void SetNewItemAsCurrent(RuntimeLicenseInfo newInfo,
            Dictionary<string, RuntimeLicenseInfo> licenseTypeMap, RuntimeLicenseInfo current)
        {
            current.IsSelected = false;
            newInfo.IsSelected = true;
            licenseTypeMap[newInfo.Type] = newInfo;
        }

        #region public interface
        public string Filename
        {
            get
            {
                return kdvm.Path;
            }
        }
        public string Version
        {
            get 
            {
                return rli.TrimmedVersion;
            }
        }
        public string LicenseName
        {
            get
            {
                return rli.Name;
            }
        }
        public string Type
        {
            get
            {
                return rli.TypeAsString;
            }
        }
        public string DongleNumber
        {
            get
            {
                return rli.DongleNumber;
            }
        }
        /// <summary>
        /// Shows the word permanent for permanent items instead of the item's own expiration text.
        /// </summary>
        public string ExpirationDate
        {
            get
            {
                if (Item.IsPermanent)
                {
                    return "permanent";
                }
                else 
                {
                    return rli.ExpirationDate;
                }
            }
        }

        /// <summary>
        /// AutoSelect uses this to compare non-permanent rows. Null means no date, and AutoSelect
        /// lets any dated row win over it.
        /// </summary>
        public DateTime? ExpirationDateAsDateTime
        {
            get
            {
                return rli.ExpirationDateAsDateTime;
            }
        }

        public string Product
        {
            get
            {
                return "TBD AlexK";
            }
        }
        public string Remarks
        {
            get
            {
                return remarks;
            }
            set
            {
                this.remarks = value;
            }
        }
        
        public bool IsSelected
        {
            get
            {
                return isSelected;
            }
            set
            {
                isSelected = value;
            }
        }
        public bool IsExpired
        {
            get 
            {
                return Item.IsExpired;
            }
        }

        public bool IsPermanent
        {
            get
            {
                return Item.IsPermanent;
            }
        }
        #endregion
    }
}
