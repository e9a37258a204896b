/*
 * Keeps a lookup of the dongles reported by an ISessionManager, keyed by their license
 * identification number as text, and answers whether a runtime license's dongle number is among
 * them. Initialize stores the manager and fills the lookup, and Refresh asks the manager to
 * refresh its dongle information and then rebuilds the lookup.
 */
using System;
using System.Collections.Generic;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseLifeAccessor
{
    public class WibuLifeAccessor
    {
        #region singelton
        /// <summary>
        /// The single shared instance, created on the first access of Instance.
        /// </summary>
        private static WibuLifeAccessor theInstance = null;

        private WibuLifeAccessor()
        {
        }

        public static WibuLifeAccessor Instance
        {
            get
            {
                if (theInstance == null)
                {
                    theInstance = new WibuLifeAccessor();
                }
                return theInstance;
            }
        }
        #endregion

        private torneTec.SessionManagerInterfaces.ISessionManager sessionManager = null;
        private Dictionary<string, IDongle> map = new Dictionary<string, IDongle>();

        public void Initialize(ISessionManager manager)
        {
            this.sessionManager = manager;
            Refresh();
        }

        public void Refresh()
        {
            this.sessionManager.RefreshDongleInformation();
            // Rebuilt from scratch on each refresh, so dongles no longer reported drop out. When
            // two dongles share an id, the first is kept and the second is only logged.
            map.Clear();
            string key;
            foreach (IDongle dongle in this.sessionManager.Dongles)
            {
                key = dongle.LicenseIdentificationNumber.ToString();
                if (false == map.ContainsKey(key))
                {
                    map[key] = dongle;
                }
                else
                {
                    MessageHandler.Instance.WriteToLog(String.Format(@"Found duplicate dongle with id: {0} - ignoring second: first: {1} second {2}", key, map[key].SerialLow + map[key].SerialHigh, dongle.SerialLow + dongle.SerialHigh), false);
                }
            }
        }

        /// <summary>
        /// Compares the license's dongle number as a string against the keys, so the formats must
        /// match exactly. Before Initialize the lookup is empty, so every license is reported
        /// unavailable with the annotation set.
        /// </summary>
        public bool IsAvailable(RuntimeLicenseViewModel runtimeLicense, out string annotation)
        {
            bool result = true;
            annotation = string.Empty;
            if (false == map.ContainsKey(runtimeLicense.License.DongleNumber))
            {
                annotation = "WIBU execution key not found or invalid.";
                result = false;
            }
            return result;
        }
    }
}
