/*
 * Lists the machine's network interfaces, with description, name and physical address, in a shared
 * table for the license view. ReadToCache rebuilds the table from
 * NetworkInterface.GetAllNetworkInterfaces, and the private constructor means rows are created
 * only there. A row wrapping null stands for a failed read and shows "--" in every column, so a
 * failed read still leaves one visible row.
 */
using torneTec.SessionManagerGUI.UserMessages;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Net.NetworkInformation;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    public class MacAddressViewModel
    {
        /// <summary>
        /// Null only for the fallback row; each getter checks for null and returns "--" in that
        /// case.
        /// </summary>
        private NetworkInterface networkInterface = null;
        private MacAddressViewModel(NetworkInterface networkInterface)
        {
            this.networkInterface = networkInterface;
        }
        

        public string Description
        {
            get
            {
                if (networkInterface == null)
                {
                    return "--";
                }
                else
                {
                    return networkInterface.Description;
                }
            }
        }

        public string Name
        {
            get
            {
                if (networkInterface == null)
                {
                    return "--";
                }
                else
                {
                    return networkInterface.Name;
                }
            }
        }

        public string PhysicalAddress
        {
            get
            {
                if (networkInterface == null)
                {
                    return "--";
                }
                else
                {
                    // Read from the interface on each access rather than cached;
                    // PhysicalAddress.ToString gives the bytes as hex digits with no separators.
                    return networkInterface.GetPhysicalAddress().ToString();
                }
            }
        }

        private static ObservableCollection<MacAddressViewModel> table = new ObservableCollection<MacAddressViewModel>();
        public static ObservableCollection<MacAddressViewModel> Table
        {
            get { return table; }
        }

        /// <summary>
        /// Empties the shared table without reading; ReadToCache clears it again before filling, so
        /// calling Clear first is not required.
        /// </summary>
        public static void Clear()
        {
            table.Clear();
        }

        /// <summary>
        /// Read from system network configuration to viewmodel table cache.
        /// </summary>
        internal static bool ReadToCache()
        {
            // note: it is not clear if the function got an output
            // it could be a bigger or smaller list than before
            // -> so let`s always clear

            bool retVal = true;
            table.Clear();
            try
            {
                // If this throws, no row has been added yet, so the catch leaves the table holding
                // just the one placeholder row.
                NetworkInterface[] nif = NetworkInterface.GetAllNetworkInterfaces();
                foreach (NetworkInterface n in nif)
                {
                    MacAddressViewModel item = new MacAddressViewModel(n);
                    table.Add(item);
                }
            }
            catch (Exception ex)
            {
                retVal = false;
                MessageHandler.Instance.WriteExceptionToLog("Failed reading the network interfaces.", ex, true);
                // fallback solution: add an entry to ensure that the gui is not empty
                MacAddressViewModel item = new MacAddressViewModel(null);
                table.Add(item);
            }
            return retVal;
        }
    }
}
