/*
 * Writes one log line for each MATLAB-dependent product in every installation set, naming the set,
 * the product and the product's MATLAB integration folder. The session manager is supplied once at
 * construction, and WriteToLogFile walks it.
 */
using System;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Utils
{
    class LogDumper
    {
        private ISessionManager sessionManager;

        internal LogDumper(ISessionManager sessionManager)
        {
            this.sessionManager = sessionManager;
        }

        internal void WriteToLogFile()
        {
            try
            {
                foreach (IInstallationSet installationSet in sessionManager.InstallationSets)
                {
                    foreach (IProduct product in installationSet.Products)
                    {
                        // Only products flagged as depending on MATLAB are logged.
                        if (product.DependsOnMatlab == true)
                        {
                            String message = String.Format("MlConfigPath:'{0}' ## '{1}' ## '{2}'", installationSet.DisplayName, product.DisplayName, product.GetProductMatlabIntegrationFolder());
                            MessageHandler.Instance.WriteToLog(message, false);
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // One exception ends the whole walk, so products after the failing one are not
                // logged.
                MessageHandler.Instance.WriteExceptionToLog("Failed when writing information to log.", exception, true);
            }
        }
    }
}
