/*
 * Keeps up to four MATLAB paths in most-recently-used order, with the oldest at index 0 and the
 * newest at the end. It stores them in the application settings as one semicolon-separated string.
 * Loading appends the stored paths to the collection, and every change is saved through
 * SaveMRUToSettings.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using torneTec.SessionManager;
namespace torneTec.SessionManagerGUI.MatlabInstallationsVM
{
    // ====== Class ===============================================================================
    public class MruMatlabPathManager
    {
        public MruMatlabPathManager()
        {
            MruMatlabPaths = new ObservableCollection<string>();
        }

        public ObservableCollection<string> MruMatlabPaths { get; private set; }
        
        /// <summary>
        /// A new path is appended, and the oldest entry is dropped first when four are already
        /// stored. A known path is moved to the end. For example, [A,B,C,D] plus E gives [B,C,D,E],
        /// and adding B then gives [C,D,E,B]. Matching is exact and case-sensitive.
        /// </summary>
        internal void MRUHandler(string newPath)
        {
            int numPath = MruMatlabPaths.Count;

            if (MruMatlabPaths.Contains(newPath) != true)
            {
                //-- Remove the Oldest Stored Path
                if (numPath >= 4)
                {
                    MruMatlabPaths.RemoveAt(0);
                }
                MruMatlabPaths.Add(newPath);
            }
            else
            {
                //-- Move the Reused Path to the Most Recent Position
                MruMatlabPaths.Move(MruMatlabPaths.IndexOf(newPath), numPath - 1);
            }
        }

        /// <summary>
        /// Appends to whatever the collection already holds. Empty segments, such as one left by a
        /// trailing ';', are skipped, and any exception is logged.
        /// </summary>
        internal void LoadSettingsToMRU()
        {
            try
            {
                string strMru = Properties.Settings.Default.MruMatlabPath;

                if (strMru != "")
                {
                    string[] mruMatlabPath = strMru.Split(';');

                    foreach (string path in mruMatlabPath)
                    {
                        if (path != "")
                        {
                            MruMatlabPaths.Add(path);
                        }
                    }
                }
            }
            catch (System.Exception x)
            {
                SessionManagerLogging.WriteExceptionLogEntry(true, "An error occurred at method " + System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType.FullName + "." + System.Reflection.MethodInfo.GetCurrentMethod().Name + ".", x);
            }
        }

        /// <summary>
        /// Joins the paths with ';' and drops the final separator, e.g. ["C:\A", "D:\B"] becomes
        /// "C:\A;D:\B"; an empty list is saved as an empty string. The settings are written at
        /// once.
        /// </summary>
        internal void SaveMRUToSettings()
        {
            string mruStr = string.Empty;
            foreach (string path in MruMatlabPaths)
            {
                mruStr += path;
                mruStr += ";";
            }
            
            if (mruStr.Length > 0)
            {
                mruStr = mruStr.Remove(mruStr.Length - 1);
            }

            Properties.Settings.Default.MruMatlabPath = mruStr;
            Properties.Settings.Default.Save();
        }
    }
}
