/*
 * Keeps a process-wide map from an original license file path to its clone's path, and copies the
 * originals over their clones on request. DemandClone registers a pair only the first time an
 * original is seen and returns false for later requests with that original, even when the clone
 * path differs. UpdateRcpHilLicFileClone copies every registered original, overwriting existing
 * clones; a failed copy is logged and the remaining pairs are still copied. Clear drops all pairs,
 * and Instance creates the single object on first use.
 */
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

        internal bool DemandClone(string originalLocation, string cloneLocation)
        {
            bool isCloned = false;

            if (false == rcpHilLicFileClone.ContainsKey(originalLocation))
            {
                rcpHilLicFileClone[originalLocation] = cloneLocation;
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
            foreach (string originalLocation in rcpHilLicFileClone.Keys)
            {
                try
                {
                    FileInfo f = new FileInfo(originalLocation);
                    f.CopyTo(rcpHilLicFileClone[originalLocation],true);
                }
                catch (Exception refEx)
                {
                    MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed synchonizing license clone for RCP & HIL greater equal 7.2: '{0}' '{1}'",originalLocation,rcpHilLicFileClone[originalLocation]),refEx,true);
                }
            }
        }
    }
}
