/*
 * Rewrites each runtime license file of every installation set by loading it with
 * RuntimeLicenseFileAccessor and saving it again, so the file takes whatever form Save produces.
 * This happens only when PreconditionValidator allows modifying runtime license files. Otherwise
 * the method returns true without touching any file. The result is false if any file was missing,
 * failed to load, failed to save or threw. Per-file errors are logged and the loop continues with
 * the next file, while an exception from enumerating sets or paths ends the loop.
 */
using System;
using System.IO;
using torneTec.SessionManager;
using torneTec.SessionManagerInterfaces;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.Validator;


namespace torneTec.SessionManagerGUI.Utils
{
    class RuntimeLicenseFileNormalizer
    {
        internal Boolean NormalizeAllRuntimeLicenseFiles(ISessionManager sessionManager)
        {
            // The start entry is written even when the precondition check below skips all work,
            // but the end entry is written only inside it.
            SessionManagerLogging.WriteInfoLogEntry("Method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer: Start.");

            Boolean result = true;
            // When modification is not allowed, the initial true is returned unchanged.
            if (PreconditionValidator.Instance.CanModifyRuntimeLicenseFiles)
            {
                try
                {
                    foreach (IInstallationSet installation in sessionManager.InstallationSets)
                    {
                        foreach (String runtimeLicenseFilePath in installation.LicenseFilePaths)
                        {
                            FileInfo fileInfo = new FileInfo(runtimeLicenseFilePath);
                            if (fileInfo.Exists)
                            {
                                try
                                {
                                    // A fresh accessor for each file, so no loaded content carries
                                    // over between files.
                                    RuntimeLicenseFileAccessor fileAccessor = new RuntimeLicenseFileAccessor();
                                    
                                    if (fileAccessor.TryLoad(fileInfo.FullName))
                                    {
                                        // Saving happens only after a successful load, so a file
                                        // that fails to load is left untouched.
                                        if (!fileAccessor.Save())
                                        {
                                            SessionManagerLogging.WriteErrorLogEntry("An error occurred in method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer: Failed to save normalized license file " + runtimeLicenseFilePath);
                                            result = false;
                                        }
                                    }
                                    else
                                    {
                                        SessionManagerLogging.WriteErrorLogEntry("An error occurred in method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer: Failed to load license file for normalizing " + runtimeLicenseFilePath);
                                        result = false;
                                    }
                                }
                                catch (Exception exception)
                                {
                                    SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred in method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer." + runtimeLicenseFilePath, exception);
                                    result = false;
                                }
                            }
                            else
                            {
                                // A configured license path with no file behind it counts as a
                                // failure.
                                SessionManagerLogging.WriteErrorLogEntry("An error occurred in method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer: The specified file does not exist: " + runtimeLicenseFilePath);
                                result = false;
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    // Reached only by exceptions outside the per-file try, for example while
                    // enumerating installation sets or their paths.
                    SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred in method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer.", exception);
                    result = false;
                }

                SessionManagerLogging.WriteInfoLogEntry("Method torneTec.SessionManagerGUI.Utils.RuntimeLicenseFileNormalizer: End.");
            }
            return result;
        }
    }
}
