using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.OS
{
    /// <summary>
    /// Knows the programs that must not run while an installation set is activated
    /// (the executables of the white list, e.g. &lt;Executable Name="ControlDesk.exe" /&gt;).
    /// </summary>
    public class RunningProgramsManager
    {
        /// <summary>
        /// Created on the first read of Instance and kept for the life of the process. The check
        /// has no lock, so the single instance only holds for use from one thread.
        /// </summary>
        private static RunningProgramsManager instance;

        private List<string> executables = new List<string>();

        private RunningProgramsManager()
        {
        }

        /// <summary>
        /// Gets the one instance of the manager.
        /// </summary>
        public static RunningProgramsManager Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new RunningProgramsManager();
                }

                return instance;
            }
        }

        /// <summary>
        /// Gets the running programs of the list that have a window; the user has to close them.
        /// </summary>
        public List<string> ConflictingGuiPrograms
        {
            get
            {
                List<Process> processes = this.RunningListedPrograms();
                // A program counts as GUI when it has a main window handle. Names are made
                // distinct case-insensitively, because several instances or duplicate list entries
                // give the same name.
                List<string> names = processes
                    .Where(p => p.MainWindowHandle != IntPtr.Zero)
                    .Select(p => p.ProcessName)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                // Only the names leave this getter, so every Process object is disposed here.
                processes.ForEach(p => p.Dispose());
                return names;
            }
        }

        /// <summary>
        /// Takes the executables from the white list.
        /// </summary>
        /// <param name="xDocument">The list, each executable an element with a Name attribute.</param>
        public void SetWhiteList(XDocument xDocument)
        {
            // Replaces the whole previous list. Every element at any depth with a non-blank Name
            // attribute counts. Only the file name without extension is kept, because
            // Process.GetProcessesByName expects a process name without ".exe". For example, "
            // C:\Tools\ControlDesk.exe " becomes "ControlDesk".
            this.executables = xDocument.Descendants()
                .Select(e => (string)e.Attribute("Name"))
                .Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => Path.GetFileNameWithoutExtension(n.Trim()))
                .ToList();
        }

        /// <summary>
        /// Ends the running programs of the list that have no window.
        /// </summary>
        /// <returns><c>true</c> if all of them ended.</returns>
        public bool KillConflictingGuilessPrograms()
        {
            bool allEnded = true;
            List<Process> processes = this.RunningListedPrograms();

            foreach (Process process in processes.Where(p => p.MainWindowHandle == IntPtr.Zero))
            {
                try
                {
                    process.Kill();
                    // Waits up to 10 seconds per process. A timeout clears allEnded, but the loop
                    // still goes on to the next process.
                    allEnded &= process.WaitForExit(10000);
                }
                catch (Exception ex)
                {
                    // Any exception marks the result as failed and is logged. The remaining
                    // processes are still tried.
                    allEnded = false;
                    MessageHandler.Instance.WriteExceptionToLog("Failed to end the program '" + process.ProcessName + "'.", ex, true);
                }
            }

            processes.ForEach(p => p.Dispose());
            return allEnded;
        }

        private List<Process> RunningListedPrograms()
        {
            // A name listed twice returns its processes twice. An empty list returns no processes,
            // so the kill method then reports true.
            return this.executables.SelectMany(Process.GetProcessesByName).ToList();
        }
    }
}
