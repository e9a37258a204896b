/*
 * Keeps one shared table of local borrowings, each row holding a license name and end date, for a
 * view to bind to. Unlike the server usage table, loading takes a single call. RefreshTable asks
 * LicenseBorrowingServer.GetLocalBorrowingInfo for the data and rebuilds the table directly from
 * the result. Rows are filled only through the object initializer in RefreshTable; the date is
 * kept raw and formatted on each read.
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
    public class LocalBorrowInfoViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Static, and cleared and refilled in place so bindings to Table keep the same collection
        /// object.
        /// </summary>
        private static ObservableCollection<LocalBorrowInfoViewModel> table = new ObservableCollection<LocalBorrowInfoViewModel>();

        public static ObservableCollection<LocalBorrowInfoViewModel> Table
        {
            get { return table; }
        }

        private string licenseName;

        public string LicenseName
        {
            get { return licenseName; }
            private set { licenseName = value; }
        }

        private DateTime expirationDate;

        public string ExpirationDate
        {
            get
            {
                // Same day.month.year text as the server usage rows, e.g. day 12 of month 11 gives
                // "12.11." followed by the year.
                return expirationDate.ShortDate2GermanDateFormatString();
            }
        }

        /// <summary>
        /// The table is cleared before the fetch, so if GetLocalBorrowingInfo fails, the table is
        /// left empty and the method returns false after logging. A failure partway through the
        /// loop keeps the rows already added.
        /// </summary>
        internal static bool RefreshTable()
        {
            bool retVal = false;
            table.Clear();

            try
            {
                List<LocalLicBInfo> borrows = LicenseBorrowingServer.Instance.GetLocalBorrowingInfo();

                LocalBorrowInfoViewModel localBorrowInfoVM;
                foreach (var lb in borrows)
                {
                    localBorrowInfoVM = new LocalBorrowInfoViewModel()
                    {
                        LicenseName = lb.LicenseName,
                        expirationDate = lb.EndDate,
                    };
                    table.Add(localBorrowInfoVM);
                }

                retVal = true;
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed to refresh the local borrow usage view model.", ex, true);
            }
            return retVal;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "Property", Justification = "Property is the only sensible name in this context.")]
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public LocalBorrowInfoViewModel() { }
    }
}
