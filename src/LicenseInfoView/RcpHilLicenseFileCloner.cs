using torneTec.SessionManagerGUI.UserMessages;
using System;
using System.Collections.Generic;
using System.IO;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    internal class RcpHilLicenseFileCloner
    {
        private static RcpHilLicenseFileCloner theRcpHilLicenseFileCloner = null;

        private Dictionary<string, string>    rcpHilLicFileClone   = new Dictionary<string, string>();

        private RcpHilLicenseFileCloner(){}

        internal static RcpHilLicenseFileCloner Instance
        {
            get
            {
                if (theRcpHilLicenseFileCloner == null)
                {
                    theRcpHilLicenseFileCloner = new RcpHilLicenseFileCloner();
                }

                return RcpHilLicenseFileCloner.theRcpHilLicenseFileCloner;
            }
        }

        internal bool DemandClone(string location1, string location2)
        {
            bool isCloned = false;

            if (false == rcpHilLicFileClone.ContainsKey(location1))
            {
                rcpHilLicFileClone[location1] = location2;
                isCloned = true;
            }

            return isCloned;
        }

        internal void Clear()
        {
            rcpHilLicFileClone.Clear();
        }

        internal void UpdateRcpHilLicFileClone()
        {
            foreach (string location1 in rcpHilLicFileClone.Keys)
            {
                try
                {
                    FileInfo f = new FileInfo(location1);
                    f.CopyTo(rcpHilLicFileClone[location1],true);
                }
                catch (Exception refEx)
                {
                    MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed synchonizing license clone for RCP & HIL greater equal 7.2: '{0}' '{1}'",location1,rcpHilLicFileClone[location1]),refEx,true);
                }
            }
        }
    }
}
