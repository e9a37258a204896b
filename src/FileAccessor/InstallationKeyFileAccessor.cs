/*
 * Reads key files through a single KeyFileWrapper, exposes the entries the wrapper then reports as
 * KeyFileItem objects, and writes them back out. TryLoad and Load both call MWClearKeyList before
 * any MWLoadKeyFile call; Load reads every listed file into the same wrapper. Save writes to the
 * path remembered by TryLoad. Load resets that path to empty, so after Load only SaveAs can write.
 * The load, save and read members report failure through MessageHandler and a false return or a
 * shorter list, not by throwing.
 */
namespace torneTec.SessionManagerGUI.FileAccessor
{
    using System.Collections.Generic;
    using torneTec.Common._torneTecManagedWrapper;
    using torneTec.SessionManagerGUI.UserMessages;

    /// <summary>
    /// Helper class for accessing the files containing the installed packages and related details.
    /// </summary>
    public class InstallationKeyFileAccessor
    {
        #region Instance Fields

        /// <summary>
        /// Single wrapper instance shared by every load, save and read below; KeyFileItems reports
        /// whatever the wrapper holds after the last calls made on it.
        /// </summary>
        private KeyFileWrapper wrapper;

        /// <summary>
        /// Target of Save: set by TryLoad to the file it was given, even if loading then fails, and
        /// reset to empty by Load.
        /// </summary>
        private string path;

        /// <summary>
        /// Backing field for Valid: false from construction, and set to true within this class only
        /// when a load completes without an exception.
        /// </summary>
        private bool valid;

        #endregion

        #region Constructors

        public InstallationKeyFileAccessor()
        {
            this.wrapper = new KeyFileWrapper();
            this.Valid = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Tries to load a file and treat it as a generated key file.
        /// </summary>
        public bool TryLoad(string file)
        {
            bool result = true;
            // Stored before the attempt, so after a failed load Save still points at this file.
            this.path = file;
            try
            {
                // The integer results of these wrapper calls are not inspected, so only a thrown
                // exception makes this method return false.
                var tempResult = this.wrapper.MWClearKeyList();
                tempResult = this.wrapper.MWLoadKeyFile(file);
                this.Valid = true;
            }
            catch (System.Exception e)
            {
                result = false;
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed loading file as keys.dsp file: {0}", file), e, false);
            }

            return result;
        }

        /// <summary>
        /// Loads all files and merges all of the loaded items together.
        /// </summary>
        public bool Load(IList<string> files)
        {
            bool result = true;
            // The merged content has no single source file, so Save logs and returns false after
            // Load until SaveAs is used.
            this.path = string.Empty;

            // Tracks the file being read so the log message names the one that threw. With an
            // empty list only the clear runs, and the method returns true.
            string currentFile = string.Empty;

            try
            {
                var tempResult = this.wrapper.MWClearKeyList();
                // All files go into one wrapper after a single clear. An exception ends the loop,
                // so files after the failing one are not read.
                foreach(var file in files)
                {
                    currentFile = file;
                    tempResult = this.wrapper.MWLoadKeyFile(file);
                }

                this.Valid = true;
            }
            catch (System.Exception e)
            {
                result = false;
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed loading file (one of many) as keys.dsp file: {0}", currentFile), e, false);
            }

            return result;
        }

        /// <summary>
        /// Save the loaded items into the same file as before (if possible).
        /// </summary>
        public bool Save()
        {
            bool result = true;
            try
            {
                // An empty path, as after Load or before any TryLoad, is logged and returns false
                // without calling the wrapper.
                if (!string.IsNullOrEmpty(this.path))
                {
                    var tempResult = this.wrapper.MWSaveKeyFileEx(this.path);
                }
                else
                {
                    result = false;
                    MessageHandler.Instance.WriteToLog(string.Format("Failed saving file as keys.dsp file: {0}", this.path), true);
                }
            }
            catch (System.Exception e)
            {
                result = false;
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed saving file as keys.dsp file: {0}", this.path), e, false);
            }

            return result;
        }

        /// <summary>
        /// Saves the loaded items into the specified file.
        /// </summary>
        public bool SaveAs(string file)
        {
            bool result = true;
            try
            {
                // Writes to the given file only and leaves path unchanged, so a later Save still
                // targets the file from TryLoad.
                var tempResult = this.wrapper.MWSaveKeyFileEx(file);

            }
            catch (System.Exception e)
            {
                result = false;
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed saving file as keys.dsp file: {0}", this.path), e, false);
            }

            return result;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Returns information regarding the installed packages
        /// </summary>
        public IList<KeyFileItem> KeyFileItems
        {
            get
            {
                // Entries are read by index from 0 up to MWGetKeyCount minus one. If any call
                // throws, the entries built so far are still returned. With a count of 0 the list
                // is empty.
                var result = new List<KeyFileItem>();
                int count;
                try
                {
                    count = this.wrapper.MWGetKeyCount();
                    for (int i = 0; i < count; i++)
                    {
                        var newItem = new KeyFileItem();
                        int intResult = 0;
                        uint uintResult;

                        // A result of 0 is taken as success; any other code puts a placeholder in
                        // that one field (-1 for the build number, "###" for the text fields), so
                        // an entry is never dropped for a single failed read.
                        intResult = this.wrapper.MWGetKeyCDBuildNo(i, out uintResult);
                        if (intResult == 0)
                        {
                            newItem.CdBuildNumber = (int)uintResult;
                        }
                        else
                        {
                            newItem.CdBuildNumber = -1;
                        }

                        string stringResult;
                        intResult = this.wrapper.MWGetKeyCDVersion(i, out stringResult);
                        if (intResult == 0)
                        {
                            newItem.CdVersion = stringResult;
                        }
                        else
                        {
                            newItem.CdVersion = "###";
                        }


                        intResult = this.wrapper.MWGetKeyProduct(i, out stringResult);
                        if (intResult == 0)
                        {
                            newItem.KeyName = stringResult;
                        }
                        else
                        {
                            newItem.KeyName = "###";
                        }

                        intResult = this.wrapper.MWGetKeyVersion(i, out stringResult);
                        if (intResult == 0)
                        {
                            newItem.Version = stringResult;
                        }
                        else
                        {
                            newItem.Version = "###";
                        }

                        result.Add(newItem);
                    }
                }
                catch (System.Exception e)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Failed to create a list of key file items.", e, true);
                }

                return result;
            }
        }


        /// <summary>
        /// True if the file has been parsed and contains valid content.
        /// </summary>
        public bool Valid
        {
            get { return this.valid; }
            set { this.valid = value; }
        }
        #endregion
    }

    /// <summary>
    /// Container class grouping information of a single package.
    /// </summary>
    public class KeyFileItem
    {
        /// <summary>
        /// Build number of CD.
        /// </summary>
        public int CdBuildNumber { get; set; }

        /// <summary>
        /// Version of CD.
        /// </summary>
        public string CdVersion { get; set; }

        /// <summary>
        /// Version of package.
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Name of package.
        /// </summary>
        public string KeyName { get; set; }
    }
}
