/*
 * Static helpers for operating-system tasks: granting the Everyone group modify rights on a file
 * or folder, rebooting the machine, and starting a program only when no process with that name is
 * running. The rights methods act only for users with admin rights. They first put the access list
 * into canonical order through CanonicalizeDacl, then add an allow rule. Reboot goes through
 * DoExitWin, which enables the shutdown privilege on the process token using the declared Win32
 * calls before requesting the reboot. Every public method catches exceptions, logs them and
 * reports failure as false.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.Validator;

namespace torneTec.SessionManagerGUI
{
    public static class SystemService
    {
        /// <summary>
        /// Win32 flag and access values passed to ExitWindowsEx, AdjustTokenPrivileges and
        /// OpenProcessToken; the two token rights are ORed together when the token is opened.
        /// </summary>
        private const int EwxReboot = 2;
        private const int SePrivilegeEnabled = 0x00000002;
        private const string SeShutdownName = "SeShutdownPrivilege";
        private const int TokenAdjustPrivileges = 0x00000020;
        private const int TokenQuery = 0x00000008;

        /// <summary>
        /// Managed form of a token-privileges block holding a single privilege. Pack = 1 keeps the
        /// 8-byte Luid at offset 4, directly after Count where the native layout expects it, rather
        /// than padding it out to offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct TokPriv1Luid
        {
            public int Count;
            public long Luid;
            public int Attr;
        }

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool AdjustTokenPrivileges(
            IntPtr htok,
            bool disall,
            ref TokPriv1Luid newst,
            int len,
            IntPtr prev,
            IntPtr relen);

        [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool ExitWindowsEx(int flg, int rea);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        internal static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("kernel32.dll", ExactSpelling = true)]
        internal static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Rebuilds the access list in canonical order when it is not already canonical: explicit
        /// deny, explicit object deny, explicit allow, explicit object allow, then all inherited
        /// entries, each group keeping its original relative order. Only the Access section is read
        /// and written back, and only into objectSecurity in memory; callers persist it with
        /// SetAccessControl. The callers need this because AddAccessRule refuses a non-canonical
        /// list.
        /// </summary>
        private static void CanonicalizeDacl(NativeObjectSecurity objectSecurity)
        {
            if (objectSecurity == null)
            {
                throw new ArgumentNullException("objectSecurity");
            }
            if (!objectSecurity.AreAccessRulesCanonical)
            {
                RawSecurityDescriptor descriptor = new RawSecurityDescriptor(objectSecurity.GetSecurityDescriptorSddlForm(AccessControlSections.Access));
                List<CommonAce> deniedAces = new List<CommonAce>();
                List<CommonAce> deniedObjectAces = new List<CommonAce>();
                List<CommonAce> inheritedAces = new List<CommonAce>();
                List<CommonAce> allowedAces = new List<CommonAce>();
                List<CommonAce> allowedObjectAces = new List<CommonAce>();
                foreach (CommonAce ace in descriptor.DiscretionaryAcl)
                {
                    // Inherited entries go last whatever their type, since canonical order places
                    // them after every explicit entry.
                    if ((ace.AceFlags & AceFlags.Inherited) == AceFlags.Inherited)
                    {
                        inheritedAces.Add(ace);
                    }
                    else
                    {
                        // Entry types not listed here are not collected; the count check below
                        // detects that.
                        switch (ace.AceType)
                        {
                            case AceType.AccessAllowed:
                                allowedAces.Add(ace);
                                break;

                            case AceType.AccessDenied:
                                deniedAces.Add(ace);
                                break;

                            case AceType.AccessAllowedObject:
                                allowedObjectAces.Add(ace);
                                break;

                            case AceType.AccessDeniedObject:
                                deniedObjectAces.Add(ace);
                                break;
                        }
                    }
                }
                int aceIndex = 0;
                // Sized to the original entry count. aceIndex advances once per inserted entry, so
                // each entry lands at the current end.
                RawAcl newDacl = new RawAcl(descriptor.DiscretionaryAcl.Revision, descriptor.DiscretionaryAcl.Count);
                deniedAces.ForEach(x =>
                {
                    newDacl.InsertAce(aceIndex++, x);
                });
                deniedObjectAces.ForEach(x =>
                {
                    newDacl.InsertAce(aceIndex++, x);
                });
                allowedAces.ForEach(x =>
                {
                    newDacl.InsertAce(aceIndex++, x);
                });
                allowedObjectAces.ForEach(x =>
                {
                    newDacl.InsertAce(aceIndex++, x);
                });
                inheritedAces.ForEach(x =>
                {
                    newDacl.InsertAce(aceIndex++, x);
                });
                // If any entry was skipped, for example 5 entries read but only 4 collected, the
                // method returns and leaves the security unchanged rather than dropping the entry.
                if (aceIndex != descriptor.DiscretionaryAcl.Count)
                {
                    return;
                }
                descriptor.DiscretionaryAcl = newDacl;
                objectSecurity.SetSecurityDescriptorSddlForm(descriptor.GetSddlForm(AccessControlSections.Access), AccessControlSections.Access);
            }
        }

        /// <summary>
        /// Each step runs only if the previous ones succeeded, so the first failure skips the rest
        /// and its error code is thrown as a Win32Exception. The token handle is closed in finally
        /// whenever it was opened, failures included; the pseudo handle from GetCurrentProcess
        /// needs no closing.
        /// </summary>
        private static void DoExitWin(int flg)
        {
            IntPtr processHandle = GetCurrentProcess();
            IntPtr tokenHandle = IntPtr.Zero;
            bool succeeded = OpenProcessToken(processHandle, TokenAdjustPrivileges | TokenQuery, ref tokenHandle);
            try
            {
                TokPriv1Luid newst = new TokPriv1Luid
                {
                    Count = 1,
                    Luid = 0L,
                    Attr = SePrivilegeEnabled
                };
                // LookupPrivilegeValue fills the Luid field of newst directly, so the struct
                // passed on the next line names the shutdown privilege with the enabled attribute.
                succeeded = succeeded && LookupPrivilegeValue(null, SeShutdownName, ref newst.Luid);
                // A zero length and null pointers mean the previous privilege state is not
                // requested.
                succeeded = succeeded && AdjustTokenPrivileges(tokenHandle, false, ref newst, 0, IntPtr.Zero, IntPtr.Zero);
                succeeded = succeeded && ExitWindowsEx(flg, 0);
                if (!succeeded)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }
            finally
            {
                if (tokenHandle != IntPtr.Zero)
                {
                    CloseHandle(tokenHandle);
                }
            }
        }

        /// <summary>
        /// Adds "modify" rights for <B>everyone</B> to the specified file.
        /// </summary>
        /// <param name="fi">The file.</param>
        /// <returns>True if the access rights have been modified.</returns>
        public static bool AddModifyRightForEveryone(FileInfo fi)
        {
            // Returns false without attempting anything when the user lacks admin rights, and also
            // after any exception, which is logged.
            bool retVal = false;
            try
            {
                if (PreconditionValidator.Instance.HasUserAdminRights)
                {
                    FileSecurity fileSecurity = fi.GetAccessControl();
                    CanonicalizeDacl(fileSecurity);
                    // The Everyone SID is translated to its account name on this machine, which
                    // can be localized, instead of relying on a fixed string.
                    SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    NTAccount ntAccount = (NTAccount)everyone.Translate(typeof(NTAccount));
                    string strEveryone = ntAccount.ToString();
                    FileSystemAccessRule rule = new FileSystemAccessRule(strEveryone, FileSystemRights.Modify, AccessControlType.Allow);

                    // The rule is only added in memory; SetAccessControl writes it to the file.
                    fileSecurity.AddAccessRule(rule);
                    fi.SetAccessControl(fileSecurity);
                    retVal = true;
                }                
            }
            catch (Exception ex)
            {
                // The importance flag of the log entry depends on whether the user has admin
                // rights.
                bool isLogIsOfImportance = PreconditionValidator.Instance.HasUserAdminRights;
                SessionManagerLogging.WriteExceptionLogEntry(isLogIsOfImportance, "An exception occurred at method torneTec.SessionManagerGUI.OS.SystemService.AddModifyRightForEveryone.", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Adds "modify" rights for <B>everyone</B> to the specified directory.
        /// </summary>
        /// <param name="di">The directory.</param>
        /// <returns>True if the access rights have been modified.</returns>
        public static bool AddModifyRightForEveryone(DirectoryInfo di)
        {
            bool retVal = false;
            try
            {
                if (PreconditionValidator.Instance.HasUserAdminRights)
                {
                    DirectorySecurity dirAcl = di.GetAccessControl();
                    CanonicalizeDacl(dirAcl);
                    SecurityIdentifier everyone = new SecurityIdentifier(WellKnownSidType.WorldSid, null);
                    NTAccount ntAccount = (NTAccount)everyone.Translate(typeof(NTAccount));
                    string strEveryone = ntAccount.ToString();
                    // No inheritance flags are given, so the rule applies to the folder itself and
                    // not to the files or subfolders inside it.
                    FileSystemAccessRule rule = new FileSystemAccessRule(strEveryone, FileSystemRights.Modify, AccessControlType.Allow);
                    dirAcl.AddAccessRule(rule);

                    di.SetAccessControl(dirAcl);
                    retVal = true;
                }
            }
            catch (Exception ex)
            {
                bool isLogIsOfImportance = PreconditionValidator.Instance.HasUserAdminRights;
                SessionManagerLogging.WriteExceptionLogEntry(isLogIsOfImportance, "An exception occurred at method torneTec.SessionManagerGUI.OS.SystemService.AddModifyRightForEveryone.", ex);
            }
            return retVal;
        }

        /// <summary>
        /// Returns true once the reboot request has been accepted; ExitWindowsEx returns without
        /// waiting for the shutdown. Any failure, including a missing shutdown privilege, is logged
        /// and returns false.
        /// </summary>
        public static bool Reboot()
        {
            try
            {
                DoExitWin(EwxReboot);
                return true;
            }
            catch (Exception ex)
            {
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method torneTec.SessionManagerGUI.OS.SystemService.Reboot. Method will return false.", ex);
                return false;
            }
        }

        /// <summary>
        /// Starts nameOfFile through the shell only when GetProcessesByName finds no running
        /// process of that name. If one is found, or Start reports that no new process was started,
        /// the result is false. The working directory is set only when workingDir is not blank;
        /// otherwise the default is kept.
        /// </summary>
        public static bool StartExternalProcess(string nameOfFile, string arguments, string workingDir)
        {
            bool retVal = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(nameOfFile);
                // Disposing only releases the Process objects; the array length is still valid for
                // the check below.
                Array.ForEach(processes, p => p.Dispose());
                if (processes.Length == 0)
                {
                    // Disposing this Process object does not end the program it started.
                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = nameOfFile;
                        process.StartInfo.Arguments = arguments;
                        process.StartInfo.UseShellExecute = true;

                        if (!String.IsNullOrWhiteSpace(workingDir))
                        {
                            process.StartInfo.WorkingDirectory = workingDir;
                        }

                        retVal = process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method torneTec.SessionManagerGUI.OS.SystemService.StartExternalProcess.", ex);
            }
            return retVal;
        }
        /// <summary>
        /// Same as the overload above, but always keeps the default working directory.
        /// </summary>
        public static bool StartExternalProcess(string nameOfFile, string arguments)
        {
            bool retVal = false;
            try
            {
                Process[] processes = Process.GetProcessesByName(nameOfFile);
                Array.ForEach(processes, p => p.Dispose());
                if (processes.Length == 0)
                {
                    using (Process process = new Process())
                    {
                        process.StartInfo.FileName = nameOfFile;
                        process.StartInfo.Arguments = arguments;
                        process.StartInfo.UseShellExecute = true;
                        retVal = process.Start();
                    }
                }
            }
            catch (Exception ex)
            {
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method torneTec.SessionManagerGUI.OS.SystemService.StartExternalProcess.", ex);
            }
            return retVal;
        }
    }
}
