/*
 * Turns each dongle known to the session manager into a display row with labelled text and an
 * icon, kept in one static table shared by every view that binds to it. Refresh asks the server to
 * reload dongle and license information and then rebuilds that table; the constructor is private,
 * so rows are only created there. IsAnyDongleConnected reads the table's count, so it reflects the
 * last Refresh rather than the live hardware state.
 */
using DevExpress.Xpf.Grid;
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using torneTec.SessionManager;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class DongleViewModel
    {
        #region State
        public static ObservableCollection<DongleViewModel> Table
        {
            get { return DongleViewModel.table; }
        }
        private static ObservableCollection<DongleViewModel> table = new ObservableCollection<DongleViewModel>(); 

        private Dongle dongle = null;
        #endregion

        #region Constructor
        private DongleViewModel(Dongle dongle)
        {
            this.dongle = dongle;
        }
        #endregion

        #region View Model Interface
        public string LicenseId
        {
            get { return "LicenseID: " + dongle.LicenseIdentificationNumber; }
        }

        public string DongleType
        {
            // Any dongle that is not CodeMeter is labelled WibuKey.
            get { return dongle.IsCodeMeterDongle ? "Technology: CodeMeter" : "Technology: WibuKey"; }
        }

        /// <summary>
        /// High and low parts are joined with a hyphen, e.g. high 3 and low 1234 read "Serial:
        /// 3-1234".
        /// </summary>
        public string SerialNumber
        {
            get { return "Serial: " + dongle.SerialHigh + "-" + dongle.SerialLow; }
        }


        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Built on first access and cached per row, so each row converts its icon at most once.
        /// </summary>
        private BitmapSource image;
        public BitmapSource Image
        {
            get
            {
                if(image == null)
                {
                    if(dongle.IsCodeMeterDongle)
                    {
                        // GetHbitmap creates a GDI bitmap the caller must release; DeleteObject
                        // frees it once the WPF bitmap has been created, otherwise each conversion
                        // would hold on to a GDI handle.
                        IntPtr hBitmap = Properties.Resources.cmstick.GetHbitmap();
                        image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                        DeleteObject(hBitmap);
                    }
                    else
                    {
                        IntPtr hBitmap = Properties.Resources.wibu_box_u.GetHbitmap();
                        image = System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                            hBitmap,
                            IntPtr.Zero,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
                        DeleteObject(hBitmap);
                    }
                }
                return image;
            }
        }

        public bool UsedByInstallationSet { get; private set; }
        #endregion

        #region Public Interface
        /// <summary>
        /// The table is cleared and refilled in place rather than replaced, so bound views keep the
        /// same collection and see the removal and the new rows. Every row built here gets
        /// UsedByInstallationSet set to true.
        /// </summary>
        internal static void Refresh()
        {
            var server = ApplicationState.Instance.SessionManager;

            server.RefreshDongleInformation();
            server.RefreshLicenseInformation();

            Table.Clear();
            DongleViewModel model;
            foreach(var d in server.Dongles)
            {
                model = new DongleViewModel(d);
                model.UsedByInstallationSet = true;
                Table.Add(model);
            }
        }
        #endregion

        /// <summary>
        /// Provides information if any dongle is installed
        /// </summary>
        public static bool IsAnyDongleConnected
        {
            get { return DongleViewModel.Table.Count > 0; }
        }
    }
}
