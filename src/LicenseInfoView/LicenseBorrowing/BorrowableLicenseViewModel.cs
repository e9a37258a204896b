/*
 * Builds and maintains the rows of a borrowable-license grid. All rows live in one static,
 * bindable collection shared by every instance. PrepareForUpdate reads local borrow records, picks
 * the highest parsed version of each network runtime license, asks the borrowing server for each
 * one and stages the new rows in a list. UpdateView must be called next to copy that list into the
 * bound table. Borrow and Return call the server, then lock the row for the rest of the session.
 * RefreshTable re-reads only locked rows, and admin mode decides which rows may be borrowed,
 * renewed or selected.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using torneTec.SessionManagerGUI.LicenseBorrowing;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing
{
    /// <summary>
    /// One grid row: the license name and version, the count reported by the server, local borrow
    /// dates, mode flags that gate the row's actions, and colors that follow the borrow period
    /// state.
    /// </summary>
    public class BorrowableLicenseViewModel : INotifyPropertyChanged
    {
        // Layout data members
        private const int ALREADYPROCESSED = -3;
        private Brush backgroundColor;
        private Brush foregroundColor;
        /// <summary>
        /// Tri-state selection. The select-all helpers skip rows whose value is null, so a null row
        /// never pushes the header checkbox into the indeterminate state.
        /// </summary>
        private bool? isSelected = false;

        /// <summary>
        /// Only admin mode together with IsEditable makes a row selectable; select-all changes
        /// touch only these rows.
        /// </summary>
        private bool isSelectable;

        private bool isBorrowed; // has LBServer records and license is borrowed
        private bool isBorrowable;
        private bool isRenewable; // has LBServer records and period is valid or expired
        private bool isEditable;

        /// <summary>
        /// RefreshTable skips rows with this set. SetItemViewProperties resets it to false during
        /// the first fill.
        /// </summary>
        private bool IsUpdated = false;
        /// <summary>
        /// Set by SetItemViewProperties when the end date is within the configured warning days.
        /// UpdateColorPrefs reads it to choose the warning color again without re-reading the
        /// dates.
        /// </summary>
        private bool HasReachedWarningPeriod = false;

        // License data members
        private string licenseName;

        /// <summary>
        /// Count comes from the server's license config. A count of zero with no local borrow
        /// record makes the row non-editable.
        /// </summary>
        private int count;

        /// <summary>
        /// End of the local borrow period, taken from the local record. It is cleared for non-admin
        /// editable rows that are not renewable.
        /// </summary>
        private DateTime? expirationDate;
        /// <summary>
        /// Date passed to the server when renewing. In non-admin mode it is cleared for editable
        /// renewable rows; in Borrow, a non-null value makes the license get returned before it is
        /// borrowed again.
        /// </summary>
        private DateTime? renewUntilDate;

        // LBConfig and LBServer data
        private static LicenseBorrowingServer licBServer = LicenseBorrowingServer.Instance;

        /// <summary>
        /// Bound collection shared by all rows. UpdateView clears it on the calling thread and adds
        /// each row through the application dispatcher.
        /// </summary>
        private static ObservableCollection<BorrowableLicenseViewModel> table = new ObservableCollection<BorrowableLicenseViewModel>();

        /// <summary>
        /// Staging list filled by PrepareForUpdate. UpdateView copies it into Table, so the two
        /// calls must run in that order.
        /// </summary>
        private static List<BorrowableLicenseViewModel> UpdateTable = new List<BorrowableLicenseViewModel>();

        // Layout
        public BorrowableLicenseViewModel()
        {
            // Starts empty so the bound error text block shows nothing until Borrow or Return sets
            // a message.
            CurrentError = "";
        }

        public static ObservableCollection<BorrowableLicenseViewModel> Table
        {
            get { return BorrowableLicenseViewModel.table; }
        }

        public Brush BackgroundColor 
        {
            get { return backgroundColor; }
            set
            {
                // Brush does not overload the equality operator, so this compares references.
                // ColorToBrush returns a new brush on every call, so assigning its result always
                // raises the change notification, even for the same color.
                if (value != backgroundColor)
                {
                    backgroundColor = value;
                    OnPropertyChanged("BackgroundColor");
                }
            }
        }   

        public Brush ForegroundColor
        {
            get { return foregroundColor; }
            set
            {
                if (value != foregroundColor)
                {
                    foregroundColor = value;
                    OnPropertyChanged("ForegroundColor");
                }
            }
        }

        /// <summary>
        /// Nullable so the grid can hold an indeterminate state; a null row is ignored by both
        /// UpdateSelectAllBorrowableLic overloads.
        /// </summary>
        public bool? IsSelected
        {
            get { return isSelected; }
            set
            {
                if (value != isSelected)
                {
                    isSelected = value;
                    this.OnPropertyChanged("IsSelected");
                }
            }
        }

        public bool IsSelectable
        {
            get { return isSelectable; }
            set
            {
                if (value != isSelectable)
                {
                    isSelectable = value;
                    this.OnPropertyChanged("IsSelectable");
                }
            }
        }

        public bool IsBorrowed
        {
            get { return isBorrowed; }
            set
            {
                if (value != isBorrowed)
                {
                    isBorrowed = value;
                    this.OnPropertyChanged("IsBorrowed");
                }
            }
        }

        public bool IsBorrowable
        {
            get { return isBorrowable; }
            set
            {
                if (value != isBorrowable)
                {
                    isBorrowable = value;
                    this.OnPropertyChanged("IsBorrowable");
                }
            }
        }

        public bool IsRenewable
        {
            get { return isRenewable; }
            set
            {
                if (value != isRenewable)
                {
                    isRenewable = value;
                    this.OnPropertyChanged("IsRenewable");
                }
            }
        }

        /// <summary>
        /// Any change of this flag, true or false, sets the not-editable background. During the
        /// first fill SetItemViewProperties sets the standard background after this, so only later
        /// changes, such as after Borrow or Return, keep the not-editable color.
        /// </summary>
        public bool IsEditable
        {
            get { return isEditable; }
            set
            {
                if (value != isEditable)
                {
                    isEditable = value;
                    this.BackgroundColor = ColorToBrush(LicBorDefaultColorProvider.GetDefaultBorrowableLicNotEditable());
                    this.OnPropertyChanged("IsEditable");
                }
            }
        }

        /// <summary>
        /// True when the local borrow end date lies before now at the last fill or refresh. Borrow
        /// and Return reset it after a successful server call.
        /// </summary>
        public bool IsBorrowPeriodExpired { get; private set; }

        public string Name
        {
            get { return licenseName; }
            set
            {
                if (value != licenseName)
                {
                    licenseName = value;
                    this.OnPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Set only when a row is first built, from the highest runtime version found. Borrow
        /// passes it unchanged to the server.
        /// </summary>
        public string Version { get; private set; }

        public int Count
        {
            get { return count; }
            set
            {
                if (value != count)
                {
                    count = value;
                    this.OnPropertyChanged("Count");
                }
            }
        }

        /// <summary>
        /// Plain auto-property without change notification; a refresh that updates it does not
        /// notify the grid.
        /// </summary>
        public DateTime? StartDate { get; set; }

        public DateTime? ExpirationDate
        {
            get { return expirationDate; }
            set
            {
                if (value != expirationDate)
                {
                    expirationDate = value;
                    this.OnPropertyChanged("ExpirationDate");
                }
            }
        }

        public DateTime? RenewUntilDate
        {
            get { return renewUntilDate; }
            set
            {
                if (value != renewUntilDate)
                {
                    renewUntilDate = value;
                    this.OnPropertyChanged("RenewUntilDate");
                }
            }
        }

        public string InstallationSetName { get; private set; }

        public string LicenseServer { get; private set; }

        // Layout
        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion

        /// <summary>
        /// Raises PropertyChanged only when a handler is attached; with no binding the call does
        /// nothing.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Publishes the rows staged by PrepareForUpdate. Each Add is marshalled with a synchronous
        /// Dispatcher.Invoke, so the loop waits for every row to be added before it moves on.
        /// </summary>
        internal static void UpdateView()
        {
            BorrowableLicenseViewModel.Table.Clear();
            foreach (BorrowableLicenseViewModel item in UpdateTable)
            {
                System.Windows.Application.Current.Dispatcher.Invoke(new System.Action(() => BorrowableLicenseViewModel.Table.Add(item)));
            } 
        }

        /// <summary>
        /// Returns true only if at least one license config came back with error code zero. When
        /// the server is not connected, UpdateTable is left as it was and false is returned. Local
        /// borrow records are read before ReInitialize, so the dictionary reflects the state before
        /// the server is reset.
        /// </summary>
        internal static bool PrepareForUpdate(bool adminMode)
        {
            bool connectionExists = false;
            Dictionary<string, LocalLicBInfo> localBorrowInfos = null;
            localBorrowInfos = licBServer.GetLocalBorrowingInfoAsDictionary();
            licBServer.ReInitialize();
            if (licBServer.IsConnected)
            {
                // Lookup number for licenses for specific version and software tool
                Dictionary<string, RuntimeLicenseViewModel> runtimeLicenses = new Dictionary<string, RuntimeLicenseViewModel>();
                Dictionary<string, Version> runtimeLicenseVersions = new Dictionary<string, Version>();
                foreach (RuntimeLicenseViewModel rtlicense in RuntimeLicenseViewModel.Table)
                {
                    RuntimeLicenseViewModel item = rtlicense;
                    // Only network licenses can be borrowed, so local licenses are skipped before
                    // version parsing.
                    if (item.License.IsNetworkLicense == false) continue;
                    Version currentVersion = null;
                    try
                    {//if we have a feature="mdsimnx" version 1001.1.1.0 that is the same as a feature="ETHERNET" with version 13.2.1 then we should take the max one = "ETHERNET 13.2.1"
                        // System.Version accepts two to four numeric components, and any other
                        // string throws, is logged and is skipped. Example: entries "13.1" and
                        // "13.2.1" under one name keep "13.2.1", because the later version
                        // compares greater.
                        currentVersion = new Version(item.Version);
                        // The dictionaries are keyed by license name, so among several runtime
                        // entries of one license only the one with the highest version becomes a
                        // row.
                        if (runtimeLicenseVersions.ContainsKey(item.LicenseName))
                        {
                            Version otherVersion = runtimeLicenseVersions[item.LicenseName];
                            if (currentVersion > otherVersion)
                            {
                                runtimeLicenseVersions[item.LicenseName] = currentVersion;
                                runtimeLicenses[item.LicenseName] = item;
                            }
                        }
                        else
                        {
                            runtimeLicenseVersions[item.LicenseName] = currentVersion;
                            runtimeLicenses[item.LicenseName] = item;
                        }
                    }
                    catch (Exception ex)
                    {
                        string strError = String.Format("Failed parsing license Version: '{0}' :: '{1}' :: '{2}' :: '{3}'", item.License.Name, item.License.Version, item.InstSetDisplayName, item.InstSetPath);
                        MessageHandler.Instance.WriteExceptionToLog(strError, ex, true);
                    }
                }
                // Cleared only after a connection is confirmed, so a failed connection leaves the
                // earlier staged rows for UpdateView.
                UpdateTable.Clear();
                foreach (RuntimeLicenseViewModel rtlicense in runtimeLicenses.Values)
                {
                    RuntimeLicenseViewModel item = rtlicense;
                    try
                    {
                        // One server query per license name, using the version string of the
                        // highest-version entry.
                        LicenseConfig configInfo = licBServer.GetLicenseInfo(item.LicenseName, item.Version);
                        if (configInfo.ErrorCode == 0)
                        {//set modes for license
                            BorrowableLicenseViewModel nItem = new BorrowableLicenseViewModel();
                            // setInvariantAttributes is true here, so name, version, mode flags
                            // and the standard background are set as well as the borrow state.
                            SetItemViewProperties(nItem, configInfo, localBorrowInfos, adminMode, item.LicenseName, item.Version, true);
                            UpdateTable.Add(nItem);

                            connectionExists = true;
                        }
                        else
                        {
                            // A license the server reports with an error is left out of the table,
                            // but the remaining licenses are still processed.
                            MessageHandler.Instance.WriteToLog("Could not retrieve data from server for license " + item.LicenseName + " during filling up of the table view.", true);
                        }

                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("First time filling of the BorrowableLicensesViewModel table failed.", ex, true);
                        // An exception stops the whole fill. Rows staged before it stay in
                        // UpdateTable and the return value still reflects them.
                        break;
                    }
                }

            }
            return connectionExists;
        }

        /// <summary>
        /// Computes the header checkbox state when one row changes. Selected rows clear
        /// isNoneSelected and unselected rows clear isSomeSelected, so the result is true when all
        /// counted rows are selected, false when none are, and null when mixed. The changed row
        /// uses newValue because its own IsSelected may not hold it yet. Example: newValue true
        /// with two other selectable rows, one true and one false, gives null at the third row.
        /// </summary>
        internal static bool? UpdateSelectAllBorrowableLic(BorrowableLicenseViewModel model, bool? oldValue, bool? newValue)
        {
            bool isSomeSelected = true;
            bool isNoneSelected = true;

            // User wants to change SelectAllValue
            if (!newValue.HasValue)
                return null;

            foreach (BorrowableLicenseViewModel item in BorrowableLicenseViewModel.Table)
            {
                // Changed License
                if (item == model)
                {
                    (newValue.Value ? ref isNoneSelected : ref isSomeSelected) = false;
                }
                else
                {
                    // MOD we need to avoid setting the current header check box to indeterminate state (with some new table rows)
                    if (!item.IsSelectable) continue;
                    // The changed row above is counted even if not selectable; every other row
                    // counts only when selectable and not null.
                    if (item.IsSelected == null) continue;
                    (item.IsSelected.Value ? ref isNoneSelected : ref isSomeSelected) = false;
                }

                if (!isSomeSelected && !isNoneSelected)
                    return null;
            }

            return isSomeSelected;
        }

        /// <summary>
        /// Same header calculation using each row's current value. A table with no selectable,
        /// non-null rows returns true, because neither flag is cleared.
        /// </summary>
        internal static bool? UpdateSelectAllBorrowableLic()
        {
            bool isSomeSelected = true;
            bool isNoneSelected = true;

            foreach (BorrowableLicenseViewModel item in BorrowableLicenseViewModel.Table)
            {
                // MOD we need to avoid setting the current header check box to indeterminate state (with some new table rows)
                if (!item.IsSelectable) continue;
                if (item.IsSelected == null) continue;
                (item.IsSelected.Value ? ref isNoneSelected : ref isSomeSelected) = false;
                if (!isSomeSelected && !isNoneSelected)
                    return null;
            }

            return isSomeSelected;
        }

        /// <summary>
        /// Applies the header value, null included, to every selectable row; other rows keep their
        /// selection.
        /// </summary>
        internal static void SetIsSelectedForAllSelectable(bool? selectStatus)
        {
            foreach (BorrowableLicenseViewModel item in BorrowableLicenseViewModel.Table)
            {
                if (item.IsSelectable)
                    item.IsSelected = selectStatus;
            }
        }

        /// <summary>
        /// Returns 0 on success, -3 if the row was already processed, -1 for an unborrowed row
        /// without an expiration date, or the server's error code. A borrowed row that is not
        /// renewable returns 0 at once, without a server call and without recomputing its flags.
        /// </summary>
        internal int Borrow()
        {
            int result = 0;
            if (IsEditable == false)
            {
                CurrentError = "License is already processed in this session. Please start a new Installation Manager session to be able to manipulate the license status again.";
                return ALREADYPROCESSED;
            }

            if (IsBorrowed && IsRenewable == false)
                return result;

            // Renewing a borrowed row with a renew date first returns the license. After a
            // successful return, IsRenewable is still true, so the following borrow is sent as a
            // renewal. If no renew date is set, the borrow call goes out directly.
            if (IsBorrowed)
            {
                // Return license before borrowing
                if (RenewUntilDate != null)
                {
                    result = licBServer.ReturnLicense(this.Name);
                    if (result == 0)
                    {
                        IsBorrowPeriodExpired = false;
                        IsBorrowed = false;
                    }
                }
            }
            else
            {
                if (this.ExpirationDate == null)
                    result = -1;
            }

            if (result == 0)
            {
                string errorReason;
                int errorCode;
                // Sends the flags and dates as they stand now; on failure, the server's reason
                // goes to the bound error text.
                if (licBServer.BorrowLicense(this.Name, this.Version, IsRenewable, RenewUntilDate, ExpirationDate, out errorReason, out errorCode) == false)
                {
                    result = errorCode;
                    CurrentError = errorReason;
                }
            }

            // On success the row is locked with IsEditable false, which also sets the not-editable
            // background. The recompute below then turns IsBorrowable, IsRenewable and
            // IsSelectable off for that row, because they all require IsEditable.
            if (result == 0)
            {
                IsBorrowPeriodExpired = false;
                IsBorrowed = true;
                IsRenewable = true;
                IsSelected = false;
                IsEditable = false;
            }
            else
                IsRenewable = false;

            // Recomputed as if in admin mode, because only an admin can trigger Borrow. On failure
            // the row stays editable, and IsRenewable becomes true again if the row is borrowed or
            // expired.
            SwitchLicBorItemModeAccordingAdminMode(this, true);

            return result;
        }

        /// <summary>
        /// Returns 0 on success, -3 if already processed, or the server's return code. Only success
        /// locks the row; either way, the flags are recomputed in admin mode.
        /// </summary>
        internal int Return()
        {
            if (IsEditable == false)
            {
                CurrentError = "License is already processed in this session. Please start a new Installation Manager session to be able to manipulate the license status again.";
                return ALREADYPROCESSED;
            }

            int result = licBServer.ReturnLicense(this.Name);

            if (result == 0)
            {
                IsBorrowPeriodExpired = false;
                IsBorrowed = false;
                IsRenewable = false;
                IsEditable = false;
            }

            SwitchLicBorItemModeAccordingAdminMode(this, true);

            return result;
        }
        /// <summary>
        /// Re-derives every row's mode flags after admin mode changes, using Table's backing field.
        /// </summary>
        internal static void SwitchLicBorItemModeAccordingAdminModeAllItems(bool adminMode)
        {
            foreach (BorrowableLicenseViewModel item in table)
            {
                SwitchLicBorItemModeAccordingAdminMode(item, adminMode);
            }
        }
        /// <summary>
        /// Outside admin mode, editable rows lose the date a user could have entered. The branch
        /// reads IsRenewable before it is recomputed below: a renewable row loses RenewUntilDate,
        /// any other loses ExpirationDate.
        /// </summary>
        private static void SwitchLicBorItemModeAccordingAdminMode(BorrowableLicenseViewModel item, bool adminMode)
        {
            if (adminMode == false)
            {
                if (item.IsEditable == true)
                {
                    if (item.IsRenewable == true)
                        item.RenewUntilDate = null;
                    else
                        item.ExpirationDate = null;
                }
            }                 
            // Reads the backing field, which holds the same value as IsBorrowed. Every flag here
            // requires both admin mode and an editable row.
            item.IsBorrowable = (adminMode==true) && (item.isBorrowed == false && item.IsEditable == true);
            item.IsRenewable = (adminMode == true) && ((item.IsBorrowed == true || item.IsBorrowPeriodExpired == true) && item.IsEditable == true);
            item.IsSelectable = (adminMode == true) && (item.IsEditable == true);
            // Leaving admin mode deselects every row; in admin mode the selection is kept.
            item.IsSelected = ((adminMode == true) ? item.IsSelected : false);
        }
        /// <summary>
        /// Re-reads server and local data only for rows that are not editable: rows processed in
        /// this session, or rows whose count was zero with no borrow. Returns false if any such row
        /// fails. An exception stops the loop, and the rows refreshed before it keep their new
        /// values.
        /// </summary>
        internal static bool RefreshTable(bool adminMode)
        {
            bool connectionExists = true;
            try
            {
                Dictionary<string, LocalLicBInfo> localBorrowInfos = licBServer.GetLocalBorrowingInfoAsDictionary();
                foreach (BorrowableLicenseViewModel modelItem in BorrowableLicenseViewModel.Table)
                {
                    if (modelItem.IsEditable == true)
                        continue;
                    if (modelItem.IsUpdated == true)
                        continue;
                    
                    try
                    {
                        LicenseConfig configInfo = licBServer.GetLicenseInfo(modelItem.Name, modelItem.Version);
                        if (configInfo.ErrorCode == 0)
                        {
                            // setInvariantAttributes is false, so name, version, mode flags and
                            // background stay as they are and only count, dates and colors change.
                            SetItemViewProperties(modelItem, configInfo, localBorrowInfos, adminMode, null, null, false);
                        }
                        else
                        {
                            MessageHandler.Instance.WriteToLog("Could not retrieve data from server for updating license " + modelItem.Name, true);
                            connectionExists = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageHandler.Instance.WriteExceptionToLog("Refreshing the BorrowableLicensesViewModel table failed.", ex, true);
                        connectionExists = false;
                        break;
                    }
                }
            }
            catch (Exception ex)
            {  
                MessageHandler.Instance.WriteExceptionToLog("Refreshing borrowowable licenses table failed after server registration.", ex, true);
                connectionExists = false;
            }
             
            return connectionExists;
        }

        /// <summary>
        /// Updates a row from the server config and the local borrow records, which are keyed by
        /// the config's license name. Name, version, mode flags and background are written only
        /// when setInvariantAttributes is true; the name and version arguments are ignored
        /// otherwise.
        /// </summary>
        private static void SetItemViewProperties(BorrowableLicenseViewModel item, LicenseConfig configInfo, Dictionary<string, LocalLicBInfo> borrowInfo, bool adminMode,
                                                  string licenseName, string licenseVersion, bool setInvariantAttributes)
        {
            // Reset first so a license with no local borrow record shows no expiration date.
            item.ExpirationDate = null;
            item.Count = configInfo.Count;
            
            if (borrowInfo.ContainsKey(configInfo.Name) == true)
            {
                LocalLicBInfo info = borrowInfo[configInfo.Name];
                item.StartDate = info.StartDate;
                item.ExpirationDate = info.EndDate;
                item.IsBorrowed = true;

                // Provisional value: when setInvariantAttributes is true it is recomputed below,
                // and it also becomes true for expired rows.
                item.IsRenewable = adminMode;

                LicBorrowingConfiguration lbc = ApplicationState.Instance.LicenseBorrowingConfig;
                if (System.DateTime.Now > info.EndDate)
                {
                    item.IsBorrowPeriodExpired = true;
                    item.ForegroundColor = ColorToBrush(lbc.GetExpiredFgColor());
                }
                else
                {          
                    item.IsBorrowPeriodExpired = false;
                    int warningDays = lbc.GetWarningDaysAsInt();
                    // Example: with 7 warning days and an end date 5.5 days ahead, 5.5 <= 7
                    // selects the warning color; 8 days ahead selects the normal display color.
                    if (info.EndDate.Subtract(System.DateTime.Now).TotalDays <= warningDays)
                    {
                        item.HasReachedWarningPeriod = true;
                        item.ForegroundColor = ColorToBrush(lbc.GetWarningFgColor());
                    }
                    else
                    {
                        item.HasReachedWarningPeriod = false;
                        item.ForegroundColor = ColorToBrush(lbc.GetDisplayFgColor());
                    }
                }
            }
            else
            {
                item.IsBorrowed = false;
                item.IsBorrowPeriodExpired = false;

                LicBorrowingConfiguration lbc = ApplicationState.Instance.LicenseBorrowingConfig;
                item.ForegroundColor = ColorToBrush(lbc.GetDisplayFgColor());
            }
            if (setInvariantAttributes == true)
            {
                // Example: count 0 with a local borrow record stays editable so it can be returned
                // or renewed, while count 0 without one is not editable.
                item.IsEditable = item.Count > 0 || (item.Count == 0 && item.IsBorrowed == true);
                item.IsBorrowable = (adminMode == true) && (item.IsBorrowed == false);
                item.IsRenewable = (adminMode == true) && (item.IsBorrowed == true || item.IsBorrowPeriodExpired == true);
                item.IsSelectable = (adminMode == true);
                item.IsUpdated = false;
                item.Name = licenseName;
                item.Version = licenseVersion;
                // Set after IsEditable, overriding the not-editable background that the IsEditable
                // setter may have just applied.
                item.BackgroundColor = ColorToBrush(LicBorDefaultColorProvider.GetDefaultStandardGridCellBackground());
            }
        }

        /// <summary>
        /// Freezing the new brush makes it immutable and usable from any thread, which lets rows
        /// built off the UI thread be shown through the dispatcher.
        /// </summary>
        internal static Brush ColorToBrush(System.Windows.Media.Color color)
        {
            System.Windows.Media.SolidColorBrush brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Re-applies colors after the configuration changes, with priority expired, then warning,
        /// then normal. Any exception stops the loop and leaves the remaining rows with their old
        /// colors.
        /// </summary>
        internal static void UpdateColorPrefs()
        {
            LicBorrowingConfiguration lbc = ApplicationState.Instance.LicenseBorrowingConfig;
            foreach (BorrowableLicenseViewModel item in Table)
            {
                try
                {
                    if (item.IsBorrowPeriodExpired)
                    {
                        item.ForegroundColor = ColorToBrush(lbc.GetExpiredFgColor());
                    }
                    else if (item.HasReachedWarningPeriod)
                    {
                        item.ForegroundColor = ColorToBrush(lbc.GetWarningFgColor());
                    }
                    else
                    {
                        item.ForegroundColor = ColorToBrush(lbc.GetDisplayFgColor());
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Updating the color preferences failed.", ex, true);
                    break;
                }
            }
        }

        internal torneTec.SessionManagerInterfaces.IInstallationSet InstSet { get; set; }

        // Error message shown on leave occurrence - bound to text block
        public string CurrentError { get; internal set; }
        
    }
}
