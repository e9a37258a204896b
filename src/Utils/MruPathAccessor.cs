/*
 * Helpers for remembering the most recently used directory of a file dialog. GetLastDirectory
 * accepts a stored directory only if it still exists and otherwise falls back to the user's
 * Personal folder. StoreLastDirectory takes the new directory from the chosen file path, but only
 * when the dialog was confirmed.
 */
using System;
using System.IO;

using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Utils
{
    static class MruPathAccessor
    {
        internal static string GetLastDirectory(string directory)
        {
            // Default used when the stored directory is empty, whitespace, no longer exists or
            // cannot be checked.
            string lastDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            if (!String.IsNullOrWhiteSpace(directory))
            {
                try
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(directory);
                    if (dirInfo.Exists)
                    {
                        lastDirectory = directory;
                    }
                }
                catch (Exception e)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed when verifying: " + directory, e, true);
                }
            }
            return lastDirectory;
        }

        internal static string StoreLastDirectory(Boolean? clickOK, string lastValue, string filePath)
        {
            string mruDirectory = lastValue;

            // A null or false dialog result keeps the previous value.
            if (clickOK == true)
            {
                try
                {
                    // For example, "C:\data\a.txt" yields "C:\data". An invalid path throws, and
                    // the catch keeps the previous value.
                    mruDirectory = System.IO.Path.GetDirectoryName(filePath);
                }
                catch
                {
                    mruDirectory = lastValue;
                }
            }
            return mruDirectory;
        }
    }
}
