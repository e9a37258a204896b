/*
 * Loads the release table from an embedded XML resource and finds the named release that matches a
 * CD build number and CD version. Initialize parses the resource and groups every Release element
 * into a dictionary keyed by build number. GetReleaseByCDBuildNumberAndVersion then searches the
 * group for that build. Until Initialize has run, every lookup returns an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.FileAccessor
{
    public class ReleaseItem
    {
        private string name;
        private string cdBuildNo;
        private string cdVersion;

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string CDBuildNumber
        {
            get { return cdBuildNo; }
            set { cdBuildNo = value; }
        }

        public string CDVersion
        {
            get { return cdVersion; }
            set { cdVersion = value; }
        }
    }

    public class ReleasesAccessor
    {
        #region Private Static

        /// <summary>
        /// Created on first access to Instance and shared afterwards.
        /// </summary>
        private static ReleasesAccessor theInstance = null;

        #endregion

        #region Variables

        private XDocument doc = null;
        /// <summary>
        /// Maps a build number to every release with that number; several versions, or duplicates,
        /// may share one key.
        /// </summary>
        private Dictionary<string, List<ReleaseItem>> map = new Dictionary<string, List<ReleaseItem>>();

        private ReleasesAccessor()
        {
        }

        #endregion

        #region Properties

        public static ReleasesAccessor Instance
        {
            get
            {
                if (theInstance == null)
                {
                    theInstance = new ReleasesAccessor();
                }
                return theInstance;
            }
        }

        #endregion

        #region Methods

        internal bool Initialize()
        {
            try
            {
                // On a parse failure the error is logged, false is returned and the map is left as
                // it was.
                doc = XDocument.Parse(SessionManagerGUI.Properties.Resources.torneTecReleases);
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Failed parsing torneTec Releases file.", ex, true);
                return false;
            }

            //======================
            // Map release items
            //======================
            var newItems = from c in doc.Descendants("Release")
                           select new ReleaseItem()
                           {
                               // Each Release element must carry CDBuildNo, CDVersion and CDName
                               // attributes; a missing one makes Value throw while the loop below
                               // enumerates the query, and that exception is not caught here.
                               CDBuildNumber = c.Attribute("CDBuildNo").Value,
                               CDVersion = c.Attribute("CDVersion").Value,
                               Name = c.Attribute("CDName").Value
                           };
            // Items are added to the existing map, so calling Initialize twice lists each release
            // twice.
            foreach (var item in newItems)
            {
                Add(item);
            }
            return true;
        }

        private void Add(ReleaseItem item)
        {
            if (!map.ContainsKey(item.CDBuildNumber))
            {
                map[item.CDBuildNumber] = new List<ReleaseItem>();
            }
            map[item.CDBuildNumber].Add(item);
        }

        internal string GetReleaseByCDBuildNumberAndVersion(string cdBuildVersion, string cdVersion)
        {
            string name = string.Empty;
            if (!string.IsNullOrWhiteSpace(cdBuildVersion))
            {
                if (map.ContainsKey(cdBuildVersion))
                {
                    // Get all release items for the specified build version
                    List<SessionManagerGUI.FileAccessor.ReleaseItem> items = map[cdBuildVersion];

                    // Find the realease with the specified version
                    foreach (SessionManagerGUI.FileAccessor.ReleaseItem item in items)
                    {
                        // There is no break, so if several items share the version, the last one's
                        // name is returned.
                        if (item.CDVersion == cdVersion)
                        {
                            name = item.Name;
                        }
                    }

                }
            }
            // Applied after the lookup, so build "0" or version "no CD" always yields an empty
            // name even when the table has a match; e.g. ("123", "2.0") with a matching entry
            // named R1 returns R1, but ("0", "2.0") returns an empty string.
            if (cdBuildVersion == "0" || cdVersion == "no CD")
            {
                // cdBuildVersion 0
                // --> development release eg. no CD - only install via MSI.
                name = string.Empty;
            }

            return name;
        }

        #endregion
    } // class
} // namespace
