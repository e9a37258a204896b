/*
 * Reads and writes the plain-text floating network license file. Read scans every line for a
 * SERVER entry and returns its host, host id and optional port through out parameters. Write
 * builds a fixed header plus a SERVER line with host id ANY, moves any existing file aside as a
 * backup, then writes the new file. Both methods log errors through MessageHandler and report them
 * as a false result instead of throwing.
 */
#region Using

using System;
using System.IO;
using System.Linq;
using System.Text;

using torneTec.SessionManagerGUI.UserMessages;
using System.Security.AccessControl;
using System.Security.Principal;

#endregion

namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class NetLicenseFileAccessor
    {
        #region Public Static

        #region Read
        public static bool Read(string licenseFilePath, out string host, out string hostID, out string port)
        {
            // Stays true for a file with no SERVER line, leaving all three outputs empty.
            bool succ = true;
            host = string.Empty;
            hostID = string.Empty;
            port = string.Empty;
            try
            {
                using (StreamReader reader = new StreamReader(licenseFilePath))
                {
                    while (!reader.EndOfStream)
                    {
                        // Trimming matters for files made by Write: an empty port leaves a
                        // trailing space, e.g. "SERVER lic01 ANY ", which trims to three entries
                        // and reads back as host lic01, host id ANY and an empty port.
                        string line = reader.ReadLine().Trim();

                        // SERVER host hostid port
                        // SERVER host hostid
                        if (line.StartsWith("SERVER"))
                        {
                            // Entries must be separated by single spaces; a doubled space adds an
                            // empty entry and changes the count.
                            string[] arrEntries = line.Split(' ');
                            if (arrEntries.Length == 3)
                            {
                                host = arrEntries[1];
                                hostID = arrEntries[2];
                                port = string.Empty;
                            }
                            else if (arrEntries.Length == 4)
                            {
                                host = arrEntries[1].Trim();
                                hostID = arrEntries[2].Trim();
                                port = arrEntries[3].Trim();
                            }
                            else
                            {
                                // A bad SERVER line marks the whole read as failed even if a later
                                // line parses; with several SERVER lines, the last valid one
                                // supplies the outputs.
                                succ = false;
                            }
                        }
                    }
                } // using (StreamReader)
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed reading network license file: {0}", licenseFilePath), ex, true);
                succ = false;
            }
            return succ;
        }
        #endregion

        #region Write
        public static bool Write(string licDatFile, string licServerName, string licServerPort)
        {
            bool succ = true;
            try
            {
                FileInfo licenseFile = new FileInfo(licDatFile);
                string today = DateTime.Now.ToShortDateString();
                if (string.IsNullOrEmpty(today))
                {
                    today = string.Empty;
                }
                if (string.IsNullOrEmpty(licServerName))
                {
                    licServerName = string.Empty;
                }
                if (string.IsNullOrEmpty(licServerPort))
                {
                    licServerPort = string.Empty;
                }

                StringBuilder sb = new StringBuilder();
                sb.Append("# torneTec Floating Network License");
                sb.Append(Environment.NewLine);
                sb.Append(string.Format("# Created: {0}",today));
                sb.Append(Environment.NewLine);
                sb.Append("#");
                sb.Append(Environment.NewLine);
                sb.Append("# Usage: SERVER host hostid [port]");
                sb.Append(Environment.NewLine);
                sb.Append("# host: hostname or ip address - ip address must be in format ###.###.###.###");
                sb.Append(Environment.NewLine);
                sb.Append("# hostid: Always ANY !");
                sb.Append(Environment.NewLine);
                sb.Append("# port: TCP port on server - specify only if you really know this number otherwise leave this blank!");
                sb.Append(Environment.NewLine);
                sb.Append("#");
                sb.Append(Environment.NewLine);
                // An empty port still writes the trailing space, which Read tolerates because it
                // trims each line.
                sb.Append(string.Format("SERVER {0} ANY {1}", licServerName, licServerPort));
                sb.Append(Environment.NewLine);
                sb.Append("USE_SERVER");
                sb.Append(Environment.NewLine);
                sb.Append("VENDOR TORNETEC");
                sb.Append(Environment.NewLine);

                if (licenseFile.Exists)
                {
                    // Attributes are reset to Normal before the move, so the backup is left
                    // without read-only or hidden flags.
                    licenseFile.Attributes = FileAttributes.Normal;
                    string directory = licenseFile.DirectoryName;
                    // The backup is always named license.dat.bak in the target's folder, whatever
                    // the target is called; an older backup is deleted first because MoveTo fails
                    // when the destination exists.
                    string backup = Path.Combine(directory, "license.dat.bak");
                    if (File.Exists(backup))
                    {
                        File.Delete(backup);
                    }
                    licenseFile.MoveTo(backup);
                }

                // The inner catch logs the target path for failures while writing or setting
                // rights. The outer catch covers the backup step, so a failed move writes nothing
                // new.
                try
                {
                    using (StreamWriter sw = new StreamWriter(licDatFile))
                    {
                        sw.Write(sb.ToString());
                        sw.Close();
                    }
                    // Runs only after the stream is closed, on a fresh FileInfo for the written
                    // file.
                    SystemService.AddModifyRightForEveryone(new FileInfo(licDatFile));
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed writing file: {0}", licDatFile), ex, true);
                    succ = false;
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed writing license.dat file.", ex, true);
                succ = false;
            }
            return succ;
        }

        /// <summary>
        /// Gets the path to the standard temporary network license dat file.
        /// </summary>
        /// <returns></returns>
        internal static string GetTempLicenseDatFile()
        {
            // Only builds the path; nothing is created or checked.
            return Path.Combine(Path.GetTempPath(), "License.dat");
        }
        #endregion

        #endregion
    } // class
} //namespace
