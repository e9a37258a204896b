/*
 * Writes, checks and removes three files in the Matlab\Local folder under InstSetTornetec: two
 * configuration scripts built from resource templates, and a text file that holds the current
 * installation set's root path. Integrate and Disintegrate both call
 * CanModifyTornetecClassicAccordingly first, and that call fills refusalReasons as a side effect;
 * when it refuses, that text is shown and nothing is changed. GetConfigPath rebuilds the folder
 * path from InstSetTornetec on every call. IsIntegrated reports true only when all three files
 * exist and the stored root matches the root given to the constructor.
 */
using System;
using System.Text;
using System.Windows;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.SessionManagerView
{
    /// <summary>
    /// Class for creating/modifying/removing the torneTec Classic integration.
    /// </summary>
    public class TlTornetecClassicIntegrator : ITornetecClassicIntegrator
    {
        private IInstallationSet instSetTornetec;
        private string tlRoot;
        /// <summary>
        /// Message text built by CanModifyTornetecClassicAccordingly on every call: the Msg_Base
        /// line comes first, then one line per reason. It is null until that method has run.
        /// Integrate and Disintegrate show it when the check returns false.
        /// </summary>
        private string refusalReasons;
        /// <summary>
        /// Gets or sets the installation set for which the torneTec Classic integration is modified.
        /// </summary>
        /// <value>Installation set.</value>
        private IInstallationSet InstSetTornetec
        {
            get { return instSetTornetec; }
            set { instSetTornetec = value; }
        }

        /// <summary>
        /// Gets or sets the installation set path of the current TargetLink installation set
        /// </summary>
        /// <value>Installation set path.</value>
        private string TargetLinkRoot
        {
            get { return tlRoot; }
            set { tlRoot = value; }
        }

        /// <summary>
        /// The tornetec set decides where the files go. The root directory of currentInstSet is the
        /// text written into the templates and the root file, and it is the value IsIntegrated
        /// compares against.
        /// </summary>
        public TlTornetecClassicIntegrator(IInstallationSet tornetec, InstallationSetInfo currentInstSet)
        {
            InstSetTornetec = tornetec;
            TargetLinkRoot = currentInstSet.RootDirectory;
        }

        /// <summary>
        /// Creates the torneTec Classic integration.
        /// </summary>
        public void Integrate()
        {
            // The check also refuses a missing config folder, so the di.Exists test below only
            // matters if the folder disappears between the two calls.
            if (CanModifyTornetecClassicAccordingly())
            {
                try
                {
                    // Write MATLAB config files
                    string configPath;
                    System.IO.DirectoryInfo di;
                    GetConfigPath(out configPath, out di);

                    if ( di.Exists )
                    {
                        CreateConfigFile(Properties.Resources.tl_3_2_config, TargetLinkRoot, configPath + "\\tl_3_2_config.m");
                        CreateConfigFile(Properties.Resources.dsdd_3_2_config, TargetLinkRoot, configPath + "\\dsdd_3_2_config.m");
                        WriteInstallationSetRoot(configPath + "\\tl_3_2_InstallationSetRoot.txt", TargetLinkRoot);
                    }
                }//try
                catch (Exception ex)
                {
                    // An exception stops the remaining writes, so files later in the sequence are
                    // not written; the exception message is shown beneath the Msg_Base text.
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_Base + Environment.NewLine + ex.Message,
                                                                    Properties.Resources.IM_CaptionInstallationManager,
                                                                    MessageBoxButton.OK,
                                                                    MessageBoxImage.Error,
                                                                    true);
                }//catch
            }//if
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(refusalReasons,
                                                                Properties.Resources.IM_CaptionInstallationManager,
                                                                MessageBoxButton.OK,
                                                                MessageBoxImage.Information,
                                                                false);
            }
        }

        private void WriteInstallationSetRoot(string path, string instSetRoot)
        {
            // Deleting first makes AppendText start a new empty file, so the file holds exactly
            // instSetRoot with no trailing newline. IsIntegrated depends on this, because it
            // compares the whole file content with the root.
            System.IO.FileInfo fi = new System.IO.FileInfo(path);
            if (fi.Exists)
            {
                fi.Delete();
            }

            using (System.IO.StreamWriter sw = fi.AppendText())
            {
                sw.Write(instSetRoot);
            }
        }

        /// <summary>
        /// Uses the same delete-then-append pattern, with every "§§§" marker in the template
        /// replaced by rootDir. For example, a template containing "§§§\lib" with rootDir C:\Root
        /// yields "C:\Root\lib".
        /// </summary>
        private void CreateConfigFile(string fileContent, string rootDir, string configPath)
        {
            System.IO.FileInfo fi = new System.IO.FileInfo(configPath);
            if (fi.Exists)
            {
                fi.Delete();
            }

            using (System.IO.StreamWriter sw = fi.AppendText())
            {
                sw.Write(fileContent.Replace("§§§", rootDir));
            }
        }

        /// <summary>
        /// Returns whether or not the torneTec Classic integration exists.
        /// </summary>
        /// <returns>True if the integration exists.</returns>
        public bool IsIntegrated()
        {
            // Stays false for a missing folder, a missing or differing root file, or any
            // exception, which the empty catch swallows.
            bool retVal = false;

            System.IO.FileInfo retFileInfoTL = null;
            System.IO.FileInfo retFileInfoDSDD = null;
            string configPath;
            System.IO.DirectoryInfo di;
            System.IO.FileInfo fiIstRoot;

            try
            {
                GetConfigPath(out configPath, out di);
                if (di.Exists)
                {
                    retFileInfoTL = new System.IO.FileInfo(configPath + "\\tl_3_2_config.m");
                    retFileInfoDSDD = new System.IO.FileInfo(configPath + "\\dsdd_3_2_config.m");
                    fiIstRoot = new System.IO.FileInfo(configPath + "\\tl_3_2_InstallationSetRoot.txt");

                    if (fiIstRoot.Exists)
                    {
                        System.IO.StreamReader sr = fiIstRoot.OpenText();
                        string content = sr.ReadToEnd();
                        sr.Close();

                        // The comparison is exact but case-insensitive: C:\Root and c:\root match,
                        // but C:\Root\ with a trailing separator does not.
                        if (content.Equals(TargetLinkRoot, StringComparison.InvariantCultureIgnoreCase))
                        {
                            retVal = retFileInfoTL.Exists && retFileInfoDSDD.Exists && fiIstRoot.Exists;
                        }//if
                    }//if
                }//if
            }//try
            catch
            {
            }//catch
            return retVal;
        }

        /// <summary>
        /// Removes the torneTec Classic integration.
        /// </summary>
        public void Disintegrate()
        {
            // Same precondition check and refusal message as Integrate.
            if (CanModifyTornetecClassicAccordingly())
            {
                try
                {
                    string configPath;
                    System.IO.DirectoryInfo di;
                    System.IO.FileInfo fiTL;
                    System.IO.FileInfo fiDSDD;
                    System.IO.FileInfo fiIstRoot;

                    GetConfigPath(out configPath, out di);

                    if (di.Exists)
                    {
                        fiTL = new System.IO.FileInfo(configPath + "\\tl_3_2_config.m");
                        fiDSDD = new System.IO.FileInfo(configPath + "\\dsdd_3_2_config.m");
                        fiIstRoot = new System.IO.FileInfo(configPath + "\\tl_3_2_InstallationSetRoot.txt");
                        // FileInfo.Delete does nothing for a file that does not exist, so an
                        // integration with only some of its files present is removed without
                        // error.
                        fiTL.Delete();
                        fiDSDD.Delete();
                        fiIstRoot.Delete();
                    }//if
                }//try
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteToLogAndDisplay(Properties.Resources.Msg_Base + Environment.NewLine + ex.Message,
                                                                    Properties.Resources.IM_CaptionInstallationManager,
                                                                    MessageBoxButton.OK,
                                                                    MessageBoxImage.Error,
                                                                    true);
                }//catch
            }//if
            else
            {
                MessageHandler.Instance.WriteToLogAndDisplay(refusalReasons,
                                                                Properties.Resources.IM_CaptionInstallationManager,
                                                                MessageBoxButton.OK,
                                                                MessageBoxImage.Information,
                                                                false);
            }
        }

        private void GetConfigPath(out string configPath, out System.IO.DirectoryInfo di)
        {
            // Trailing slashes are trimmed so the appended part never doubles a separator:
            // D:\Sets\X\ and D:\Sets\X both give D:\Sets\X\Matlab\Local. No file system access
            // happens here; callers test di.Exists themselves.
            string instSetPath = InstSetTornetec.RootDirectory.TrimEnd(new char[] { '\\', '/' });
            configPath = instSetPath + "\\Matlab\\Local";
            di = new System.IO.DirectoryInfo(configPath);

        }

        public bool CanModifyTornetecClassicAccordingly()
        {
            // Starts true and is only ever cleared. Every check after the product loop still runs,
            // so refusalReasons lists each problem found.
            bool retVal = true;

            System.Text.StringBuilder sb = new StringBuilder();
            sb.AppendLine(Properties.Resources.Msg_Base);

            // Check if torneTec classic contains instSets with conflicting config files
            // TL_Base and TL_BlockSet create conflicting config files                
            foreach (IProduct prod in InstSetTornetec.Products)
            {
                // ToLower makes the match case-insensitive. The loop stops at the first
                // conflicting product, so at most one product line is reported.
                if (prod.UniqueName.ToLower() == "tl_base")
                {
                    retVal = false;
                    sb.AppendLine(String.Format(Properties.Resources.Msg_ClassicContainsInstSet, "TargetLink"));
                    break;
                }//if
                else if (prod.UniqueName.ToLower() == "tl_blockset")
                {
                    retVal = false;
                    sb.AppendLine(String.Format(Properties.Resources.Msg_ClassicContainsInstSet, "TargetLink BlockSet"));
                    break;
                }//else if
            }//foreach

            string configPath;
            System.IO.DirectoryInfo di = null;
            System.IO.FileInfo fiTL;
            System.IO.FileInfo fiDSDD;

            try
            {
                GetConfigPath(out configPath, out di);

                if (di.Exists)
                {
                    // Unversioned config files in the folder block the change; both are checked
                    // and each adds its own reason line.
                    fiTL = new System.IO.FileInfo(configPath + "\\tl_config.m");
                    fiDSDD = new System.IO.FileInfo(configPath + "\\dsdd_config.m");
                    if (fiTL.Exists)
                    {
                        retVal = false;
                        sb.AppendLine(String.Format(Properties.Resources.Msg_ClassicContainsConfigFile, di.FullName, "tl_config.m"));
                    }//if
                    if (fiDSDD.Exists)
                    {
                        retVal = false;
                        sb.AppendLine(String.Format(Properties.Resources.Msg_ClassicContainsConfigFile, di.FullName, "dsdd_config.m"));
                    }//if

                    fiTL = new System.IO.FileInfo(configPath + "\\tl_3_2_config.m");
                    fiDSDD = new System.IO.FileInfo(configPath + "\\dsdd_3_2_config.m");
                    // CheckFile returns the retVal it was given unless its probe fails, and &=
                    // keeps any earlier false. So both files are probed and reported even after an
                    // earlier failure.
                    retVal &= CheckFile(retVal, sb, di, fiTL);
                    retVal &= CheckFile(retVal, sb, di, fiDSDD);
                }//if
                else
                {
                    // Directory doesnt exist
                    retVal = false;
                    sb.AppendLine(String.Format(Properties.Resources.Msg_FolderDoesNotExist, di.FullName));
                }//else
            }//try
            catch
            {                
                // Any exception raised while probing becomes a generic reason line and a refusal.
                sb.AppendLine(Properties.Resources.Msg_UnknownReason);
                retVal = false;
            }//catch

            refusalReasons = sb.ToString();
            return retVal;
        }

        /// <summary>
        /// Probes write access without changing content: an existing file is opened for append and
        /// closed without writing, and a missing file is created empty and deleted again. A failure
        /// adds a line naming the file and folder and returns false; success returns the retVal
        /// passed in.
        /// </summary>
        private bool CheckFile(bool retVal, System.Text.StringBuilder sb, System.IO.DirectoryInfo di, System.IO.FileInfo fi)
        {                                    
            if (fi.Exists)
            {
                // Check if file can be deleted
                try
                {
                    System.IO.StreamWriter sw = fi.AppendText();
                    sw.Close();
                }//try
                catch
                {
                    retVal = false;
                    sb.AppendLine(String.Format(Properties.Resources.Msg_CannotRemoveFiles, fi.Name, di.FullName));
                }//catch
            }//if
            else
            {
                // File doesnt exist
                // check if one can write to the target folder
                try
                {
                    System.IO.StreamWriter sw = fi.AppendText();
                    sw.Close();
                    fi.Delete();
                }//try
                catch
                {
                    retVal = false;
                    sb.AppendLine(String.Format(Properties.Resources.Msg_CannotCreateFiles, fi.Name, di.FullName));
                }//catch                
            }//else
            
            return retVal;
        }        
    }
}
