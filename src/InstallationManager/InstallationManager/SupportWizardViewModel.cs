using torneTec.SupportManager;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerInterfaces.Exceptions;
using torneTec.SessionManager;
using System.Windows;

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

        internal bool Initialize()
        {
            this.SupportManager = ApplicationState.Instance.SupportManager;

            if (null == this.SupportManager)
            {
                throw new SessionManagerException("SupportManager not instantiated.");
            }
            return true;
        }
    }
}
