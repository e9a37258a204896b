/*
 * Adapts an IAppExtension for display. Each property forwards to the wrapped extension on every
 * read, except Applications. Applications is turned into a list of display names the first time it
 * is read and then cached.
 */
using System;
using System.Collections.Generic;
using torneTec.SessionManagerInterfaces;

namespace torneTec.SessionManagerGUI.AppExtensionGUI
{
    public class AppExtItem
    {
        private IAppExtension appExt;
        /// <summary>
        /// Null until Applications is first read; once built it is kept, so later changes to the
        /// extension's applications do not show up here.
        /// </summary>
        private List<string> applications;

        public AppExtItem(IAppExtension appExt)
        {
            this.appExt = appExt;
        }

        public string Description
        {
            get
            {
                return appExt.Description;
            }
        }

        public string DisplayName
        {
            get
            {
                return appExt.DisplayName;
            }
        }

        public string RootPath
        {
            get
            {
                return appExt.RootPath;
            }
        }

        public string UniqueName
        {
            get
            {
                return appExt.UniqueName;
            }
        }

        public Version Version
        {
            get
            {
                return appExt.Version;
            }
        }

        public List<string> Applications
        {
            get
            {
                if (applications == null)
                {
                    applications = new List<string>();
                    foreach (var item in appExt.Applications)
                    {
                        applications.Add(item.DisplayName);
                    }
                }
                // Every call returns the same list instance, so a caller that edits it edits the
                // cached copy.
                return applications;
            }
        }
    }
}
