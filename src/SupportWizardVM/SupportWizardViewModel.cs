/*
 * Wraps the support manager held by ApplicationState for the support wizard. Initialize must run
 * first to fetch it; after that, collecting and zip saving are passed straight through to it.
 */
using torneTec.SupportManager;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Exceptions;
using torneTec.SessionManager;
using System.Collections.Generic;
using System.Windows;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.SupportWizardVM
{
    public class SupportWizardViewModel
    {
        #region Members / Constructors / Initialization

        private ISupportManager supportManager;

        public ISupportManager SupportManager
        {
            get { return supportManager; }
            set { supportManager = value; }
        }

        #endregion

        /// <summary>
        /// Throws instead of returning false when the manager is missing, so true is the only value
        /// it ever returns.
        /// </summary>
        internal bool Initialize()
        {
            this.SupportManager = ApplicationState.Instance.SupportManager;

            if (null == this.SupportManager)
            {
                throw new SessionManagerException("SupportManager not instantiated.");
            }
            return true;
        }

        /// <summary>
        /// Writes the MATLAB configuration paths into the log, then collects the support information.
        /// </summary>
        /// <param name="programFaultPath">A fault log file or folder to add, or empty.</param>
        internal IList<ISupportInformationGroup> CollectSupportInformation(string programFaultPath)
        {
            // The log dump runs first, whether or not a fault path was given.
            new LogDumper(ApplicationState.Instance.SessionManager).WriteToLogFile();

            List<string> additionalFiles = new List<string>();
            // A null or empty path adds nothing, so the manager may receive an empty list but
            // never a null one.
            if (!string.IsNullOrEmpty(programFaultPath))
            {
                additionalFiles.Add(programFaultPath);
            }

            return this.SupportManager.CollectSupportInformation(additionalFiles);
        }

        /// <summary>
        /// Saves collected support information as a zip file.
        /// </summary>
        internal void SaveSupportInformation(IEnumerable<ISupportInformationGroup> information, string zipFile)
        {
            this.SupportManager.SaveAsZip(information, zipFile);
        }
    }
}
