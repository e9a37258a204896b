/*
 * Loads license lines from a text file into a list of RuntimeLicenseItem objects, lets callers
 * inspect, deduplicate, update and remove them, and writes the list back. TryLoad reads the file
 * line by line through AssembleInformationByParsingLicenseDspFile, ParseLicenseLine and
 * TokenizeLine. Each line that tokenizes is appended to the shared list, including lines commented
 * out with a leading '#', which become inactive items. Save and SaveAs sort that list in place and
 * rewrite every item, prefixing inactive ones with "# ". UpdateContent and AddContent change the
 * list and then save straight back to Path.
 */
namespace torneTec.SessionManagerGUI.FileAccessor
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using torneTec.SessionManagerGUI.UserMessages;

    /// <summary>
    /// Helper class for accessing the runtime license file (license.dsp).
    /// </summary>
    internal class RuntimeLicenseFileAccessor
    {
        #region Instance Fields

        /// <summary>
        /// Shared by every load and save. TryLoad does not clear it, so loading a second file
        /// appends to the items already held.
        /// </summary>
        private List<RuntimeLicenseItem> items = new List<RuntimeLicenseItem>();

        #endregion

        #region Properties

        /// <summary>
        /// File that TryLoad read and Save writes. It is set before parsing, so it stays set even
        /// when that file does not exist.
        /// </summary>
        public string Path { get; set; }

        #endregion

        #region Methods

        public bool TryLoad(string file)
        {
            this.Path = file;

            try
            {
                // Returns false for a missing file or when any line fails to tokenize. An
                // exception while reading is swallowed here without a log entry, and lines parsed
                // before it stay in the list.
                return this.AssembleInformationByParsingLicenseDspFile(file);
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        public bool Save()
        {
            return this.SaveAs(this.Path);
        }

        public bool SaveAs(string file)
        {
            bool result = true;

            // A null or blank name returns false before any file is created; Save reaches this
            // case when Path was never set.
            if (string.IsNullOrWhiteSpace(file))
            {
                return false;
            }

            try
            {
                // CreateText replaces an existing file, so the output is exactly the current list.
                using (StreamWriter writer = File.CreateText(file))
                {
                    // Sorts the stored list itself, so RuntimeLicenseItems afterwards returns
                    // items in the saved order.
                    this.items.Sort(NormalizeLicFileComparer);
                    foreach (var item in this.items)
                    {
                        // Inactive items are stored without their leading '#', so it is written
                        // back here; reloading the file strips it again and sets IsActive to
                        // false.
                        if (!item.IsActive)
                        {
                            writer.Write("# ");
                        }

                        writer.WriteLine(item.LicenseFileLine);
                    }

                    writer.Close();
                }
            }
            catch (Exception e)
            {
                result = false;
                MessageHandler.Instance.WriteExceptionToLog(string.Format("Failed to write runtime license file: {0}", file), e, true);
            }

            return result;
        }

        /// <summary>
        /// Puts active items before inactive ones. Among active items, Free comes first, then Wibu
        /// (node), then FlexNet (network), then any other type, and ties within a group fall back
        /// to CompareByLine. Inactive items are ordered by line alone. Example: an active FlexNet x
        /// against an active Wibu y is not free on either side; x is not a node and y is, so the
        /// result is 1 and y is written first.
        /// </summary>
        private static int NormalizeLicFileComparer(RuntimeLicenseItem x, RuntimeLicenseItem y)
        {
            var result = 0;
            if (x.IsActive && y.IsActive)
            {
                // both active
                if (x.IsFreeLicense && y.IsFreeLicense)
                {
                    // both free licenses --> compare line
                    result = CompareByLine(x, y);
                }
                else if (x.IsFreeLicense && !y.IsFreeLicense)
                {
                    // x first
                    result = -1;
                }
                else if (!x.IsFreeLicense && y.IsFreeLicense)
                {
                    // y first
                    result = 1;
                }
                else
                {
                    // compare other type
                    if (x.IsNodeLicense && y.IsNodeLicense)
                    {
                        // both active node  --> compare line
                        result = CompareByLine(x, y);
                    }
                    else if (x.IsNodeLicense && !y.IsNodeLicense)
                    {
                        // active node on top
                        result = -1;
                    }
                    else if (!x.IsNodeLicense && y.IsNodeLicense)
                    {
                        // active node on top
                        result = 1;
                    }
                    else
                    {
                        //  neither node --> compare other type
                        if (x.IsNetworkLicense && y.IsNetworkLicense)
                        {
                            result = CompareByLine(x, y);
                        }
                        else if (x.IsNetworkLicense && !y.IsNetworkLicense)
                        {
                            result = -1;
                        }
                        else if (!x.IsNetworkLicense && y.IsNetworkLicense)
                        {
                            result = 1;
                        }
                        else
                        {
                            // both undefined type
                            result = CompareByLine(x, y);
                        }
                    }
                }
            }
            else if (x.IsActive && !y.IsActive)
            {
                result = -1;
            }
            else if (!x.IsActive && y.IsActive)
            {
                result = 1;
            }
            else
            {
                result = CompareByLine(x, y);
            }

            return result;
        }

        /// <summary>
        /// string.Compare uses the current culture, and a null line sorts before any non-null one.
        /// </summary>
        private static int CompareByLine(RuntimeLicenseItem x, RuntimeLicenseItem y)
        {
            return string.Compare(x.LicenseFileLine, y.LicenseFileLine);
        }

        /// <summary>
        /// Contains and Remove go through the overridden Equals, so an item equal by value is
        /// removed even if it is a different object. Only the first match goes, and false means
        /// nothing matched.
        /// </summary>
        public bool RemoveItem(RuntimeLicenseItem item)
        {
            bool result = false;
            if (this.items.Contains(item))
            {
                result = true;
                this.items.Remove(item);
            }

            return result;
        }

        /// <summary>
        /// Returns a copy of all loaded license items.
        /// </summary>
        public IList<RuntimeLicenseItem> RuntimeLicenseItems
        {
            get
            {
                // A new list holding the same item objects. Adding to or removing from it leaves
                // the stored list alone, but property changes on an item show up in both.
                var result = new List<RuntimeLicenseItem>(this.items);
                return result;
            }
        }

        public void RemoveDuplicates()
        {
            // Keys are lines with all whitespace removed, so "A: FULL" and "A:FULL" match. The '#'
            // of an inactive item is not part of its line, so an active and an inactive copy of
            // one license also match. The first item seen for each key is kept in present, and
            // later ones are collected.
            Dictionary<string, RuntimeLicenseItem> present = new Dictionary<string, RuntimeLicenseItem>();
            List<RuntimeLicenseItem> toBeDeleted = new List<RuntimeLicenseItem>();
            RuntimeLicenseItem item;
            foreach (var i in this.items)
            {
                item = i;
                if (!present.ContainsKey(item.LicenseFileLineNoWhiteSpace))
                {
                    present.Add(item.LicenseFileLineNoWhiteSpace, item);
                }
                else
                {
                    toBeDeleted.Add(item);
                }
            }

            // Removal runs after the scan because the list cannot change while it is being
            // enumerated; each call removes the first item that Equals the collected one.
            foreach (var d in toBeDeleted)
            {
                item = d;
                this.items.Remove(item);
            }
        }

        public List<string> GetDongles()
        {
            // The dictionary serves only as a seen-set, so each dongle number appears once, in the
            // order first met. Parsed items always have a dongle number, because TokenizeLine sets
            // it before accepting a line.
            Dictionary<string, RuntimeLicenseItem> present = new Dictionary<string, RuntimeLicenseItem>();
            List<string> result = new List<string>();
            foreach (var this_item in this.items)
            {
                if (!present.ContainsKey(this_item.DongleNumber))
                {
                    present.Add(this_item.DongleNumber, this_item);
                    result.Add(this_item.DongleNumber);
                }
            }

            return result;
        }

        #region Auxiliary Functions

        private bool AssembleInformationByParsingLicenseDspFile(string licenseFile)
        {
            bool result = true;

            // A missing file returns false without reading anything and without a log entry.
            FileInfo info = new FileInfo(licenseFile);
            if (info.Exists)
            {
                using (StreamReader reader = File.OpenText(licenseFile))
                {
                    while (!reader.EndOfStream)
                    {
                        var line = reader.ReadLine();
                        // Trimming makes whitespace-only lines count as empty and be skipped. A
                        // line starting with '#' is not skipped; it becomes an inactive item.
                        line = line.Trim();
                        if (SkipLine(line))
                        {
                            continue;
                        }

                        // Combined with &= so that one rejected line makes the result false while
                        // the remaining lines are still parsed and kept.
                        result &= (null != this.ParseLicenseLine(licenseFile, line));
                    }
                }
            }
            else
            {
                result = false;
            }

            return result;
        }

        private RuntimeLicenseItem ParseLicenseLine(string licenseFile, string line)
        {
            // Structure of license line:
            // NAME: KIND, EXPIRATION_DATE, UNDEFINED, INFO, LIC_IDENTIFIER, TOOL_VERSION
            // NAME: name of package
            // KIND: two keywords are known: FULL for a fully usable license and DEMO for a limited license
            // EXPIRATION_DATE: In mm/dd/yyyy format. Empty indicates a permanent license.
            // UNDEFINED: not evaluated
            // INFO: a usually arbitrary user given license information
            // LIC_IDENTIFIER: license type character (W, N or F) followed by the dongle number
            // TOOL_VERSION: anything, possible tool version
            RuntimeLicenseItem newItem = new RuntimeLicenseItem();
            try
            {
                // Only a line accepted by TokenizeLine joins the list. A rejected line has already
                // been logged there and yields null.
                bool tokenizeResult = TokenizeLine(line, newItem);

                if (tokenizeResult)
                {
                    this.items.Add(newItem);
                }
                else
                {
                    // discard
                    newItem = null;
                }
            }
            catch (Exception e)
            {
                // licenseFile is null when called from AddContent, so the log gets a fixed
                // description instead of a file name.
                string description = licenseFile;
                if (string.IsNullOrWhiteSpace(description))
                {
                    description = "Adding content from different license file.";
                }

                MessageHandler.Instance.WriteExceptionToLog(string.Format("Reading license information failed: '{0}' '{1}'", line, description), e, true);
                newItem = null;
            }

            return newItem;
        }

        private static bool TokenizeLine(string line, RuntimeLicenseItem license)
        {
            // Starts true; each rejection below sets it to false before returning false.
            license.Valid = true;

            line = line.Trim();
            // A leading '#' marks a commented-out license. It is removed and the rest trimmed, so
            // neither the stored line nor the tokens include it.
            license.IsActive = !line.StartsWith("#");

            if (!license.IsActive)
            {
                line = line.Substring(1);
                line = line.Trim();
            }

            // store anyways
            license.LicenseFileLine = line;

            // Exactly six comma-separated fields are required, so a comma inside any field, such
            // as the info text, rejects the line.
            var tokens = line.Split(new char[] { ',' });
            if (tokens.GetLength(0) != 6)
            {
                license.Valid = false;
                MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid number of token."), true);
                return false;
            }

            var nameKindToken = tokens[0];
            // The first field must split on ':' into exactly a name and a kind.
            var nameKindSubTokens = nameKindToken.Split(new char[] { ':' });
            if (nameKindSubTokens.GetLength(0) != 2)
            {
                license.Valid = false;
                MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid number of subtoken."), true);
                return false;
            }

            license.Name = nameKindSubTokens[0].Trim();

            var kind = nameKindSubTokens[1].Trim();
            // Only the exact upper-case words are recognised. Any other word still gives an
            // accepted item, with Kind Undefined.
            switch (kind)
            {
                case "FULL":
                    license.Kind = RuntimeLicenseItem.LicenseKind.Full;
                    break;
                case "DEMO":
                    license.Kind = RuntimeLicenseItem.LicenseKind.Evaluation;
                    break;
                default:
                    license.Kind = RuntimeLicenseItem.LicenseKind.Undefined;
                    break;
            }

            license.ExpirationDate = tokens[1].Trim();
            var undefined = tokens[2].Trim();
            license.Info = tokens[3].Trim();
            tokens[4] = tokens[4].Trim();
            // At least three characters are needed so that index 1 exists and something follows
            // it.
            if (tokens[4].Length < 3)
            {
                license.Valid = false;
                MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid licenseidentification format."), true);
                return false;
            }

            // The type letter is read at index 1; the character before it is not checked. Trim
            // then strips '#' and that letter from both ends, so "#N42" gives FlexNet and dongle
            // number "42".
            switch (tokens[4][1])
            {
                case 'W':
                    license.Type = RuntimeLicenseItem.LicenseType.Wibu;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'W' });
                    break;
                case 'N':
                    license.Type = RuntimeLicenseItem.LicenseType.FlexNet;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'N' });
                    break;
                case 'F':
                    license.Type = RuntimeLicenseItem.LicenseType.Free;
                    license.DongleNumber = tokens[4].Trim(new char[] { '#', 'F' });
                    break;
                // Unlike an unknown kind, an unknown type letter rejects the whole line.
                default:
                    license.Type = RuntimeLicenseItem.LicenseType.Undefined;
                    license.DongleNumber = "-1";
                    license.Valid = false;
                    MessageHandler.Instance.WriteToLog(string.Format("Reading license information failed. {0}", "Invalid licenseidentification format."), true);
                    return false;
            }

            license.Version = tokens[5].Trim();

            return true;
        }

        private static bool SkipLine(string line)
        {
            bool result = false;
            // Only empty lines are skipped; the caller has already trimmed them.
            result |= string.IsNullOrEmpty(line);

            return result;
        }

        #endregion

        internal bool ContainsNetworkLicenses()
        {
            // Iterates a copy of the list: true at the first FlexNet item, false when none is
            // found or the list is empty.
            foreach (var item in this.RuntimeLicenseItems)
            {
                if (item.IsNetworkLicense)
                {
                    return true;
                }
            }

            return false;
        }

        internal RuntimeLicenseItem UpdateContent(RuntimeLicenseItem existingItem, RuntimeLicenseItem newItem)
        {
            // existingItem has to be one of the stored objects to appear in the file, because it
            // is changed in place and Save writes the stored list. The save runs whether or not
            // the item took the new content.
            var result = existingItem.UpdateContent(newItem);
            this.Save();
            return result;
        }

        internal RuntimeLicenseItem AddContent(RuntimeLicenseItem newItem)
        {
            // The line is parsed again rather than newItem being stored, so the list gets a fresh
            // object, and null is returned if the line is rejected. Stored lines lack the leading
            // '#', so a line taken from an inactive item is added as active. Save runs in both
            // cases.
            var result = this.ParseLicenseLine(null, newItem.LicenseFileLine);
            this.Save();
            return result;
        }

        #endregion
    }
}
