/*
 * Keeps one shared table of server-side license usage rows (license name, host, user, end date)
 * for a view to bind to. Loading takes two calls in order. PrepareRefreshTable fetches the usage
 * list from LicenseBorrowingServer into the static usageList. RefreshTable then rebuilds the table
 * from that list and sets IsRefreshed. Because RefreshTable only reads what was last fetched,
 * calling it alone repeats the previous data, or shows no rows before the first fetch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using torneTec.SessionManagerGUI.LicenseBorrowing;
using torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.TypeExtensions;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing
{
    public class FNLServerUsageInfoViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, and cleared and refilled in place rather than replaced, so anything bound to
        /// Table keeps seeing the same collection object.
        /// </summary>
        private static ObservableCollection<FNLServerUsageInfoViewModel> table = new ObservableCollection<FNLServerUsageInfoViewModel>();
        /// <summary>
        /// Staging list written only by PrepareRefreshTable and read only by RefreshTable.
        /// </summary>
        private static List<UserConfig> usageList = new List<UserConfig>();

        public static ObservableCollection<FNLServerUsageInfoViewModel> Table
        {
            get { return table; }
        }

        private DateTime expirationDate;

        public event PropertyChangedEventHandler PropertyChanged;

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Property", Justification = "Property is the only sensible name in this context.")]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public FNLServerUsageInfoViewModel() {}

        private string licenseName;

        public string LicenseName
        {
            get { return licenseName; }
            private set { licenseName = value; }
        }

        private string hostName;

        public string HostName
        {
            get { return hostName; }
            private set { hostName = value; }
        }

        private string userName;

        public string UserName
        {
            get { return userName; }
            private set { userName = value; }
        }

        public string ExpirationDate
        {
            get
            {
                // Formatted on each read as day.month.year with a two-digit day and month, e.g.
                // day 5 of month 3 gives "05.03." followed by the year.
                return expirationDate.ShortDate2GermanDateFormatString();
            }
        }

        internal static void ClearTable()
        {
            table.Clear();
        }

        private static bool isRefreshed = false;
        internal static bool IsRefreshed
        {
            get { return isRefreshed; }
            set { isRefreshed = value; }
        }

        /// <summary>
        /// The table is cleared before the loop, so if building a row throws, it keeps the rows
        /// added up to that point. IsRefreshed is set on success and on failure alike, marking that
        /// an attempt finished; only the return value reports success.
        /// </summary>
        internal static bool RefreshTable()
        {
            bool retVal = false;
            table.Clear();

            try
            {
                FNLServerUsageInfoViewModel fnlUsageInfoVM;
                foreach (var fnlUsage in usageList)
                {
                    fnlUsageInfoVM = new FNLServerUsageInfoViewModel()
                    {
                        LicenseName = fnlUsage.LicenseName,
                        HostName = fnlUsage.Host,
                        UserName = fnlUsage.UserName,
                        expirationDate = fnlUsage.EndDate
                    };
                    table.Add(fnlUsageInfoVM);
                }
                retVal = true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to refresh the fnl server usage view model.", ex, true);
            }
            IsRefreshed = true;
            return retVal;
        }

        internal static bool PrepareRefreshTable()
        {
            bool retVal = false;
            try
            {
                // The old list is cleared before the call, so if GetFNLServerUsage throws,
                // usageList stays empty and the next RefreshTable shows no rows.
                usageList.Clear();
                usageList = LicenseBorrowingServer.Instance.GetFNLServerUsage();
                retVal = true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to refresh the fnl server usage view model.", ex, true);
            }
            return retVal;
        }
    }   
}
