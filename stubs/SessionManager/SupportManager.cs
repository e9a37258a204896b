// Stand-in for the torneTec support manager (torneTec.SupportManager and torneTec.SupportManager.Interfaces), which is
// not in this repository. It collects the support information of this machine as groups of categories of items
// (general machine information, one group per installation set, the program's log files and any added fault logs)
// and saves it as a zip (SharpZipLib): one text file per group, and the files themselves.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.SessionManagerInterfaces;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SupportManager.Interfaces
{
    /// <summary>
    /// One item of information: a name and a value, or a file to include.
    /// </summary>
    public interface ISupportInformationWrapper
    {
        string Name { get; }

        string Value { get; }

        string FilePath { get; }
    }

    public interface ISupportInformationCategory
    {
        string Name { get; }

        IList<ISupportInformationWrapper> Items { get; }
    }

    public interface ISupportInformationGroup
    {
        string Name { get; }

        IList<ISupportInformationCategory> Categories { get; }
    }

    public interface IGeneralSupportInformation : ISupportInformationGroup
    {
    }

    public interface IInstallationSetSupportInformation : ISupportInformationGroup
    {
    }
}

namespace torneTec.SupportManager
{
    public interface ISupportManager
    {
        /// <summary>
        /// Collects the support information; the given files or folders (e.g. a fault log) are added to it.
        /// </summary>
        IList<ISupportInformationGroup> CollectSupportInformation(IEnumerable<string> additionalFiles);

        /// <summary>
        /// Saves collected support information as a zip file.
        /// </summary>
        void SaveAsZip(IEnumerable<ISupportInformationGroup> information, string zipFile);
    }

    public class SupportManager : ISupportManager
    {
        private readonly ISessionManager sessionManager;
        private readonly string logFolder;

        /// <param name="sessionManager">The installation sets to describe.</param>
        /// <param name="logFolder">The folder of the program's log files (*.log).</param>
        public SupportManager(ISessionManager sessionManager, string logFolder)
        {
            this.sessionManager = sessionManager;
            this.logFolder = logFolder;
        }

        public IList<ISupportInformationGroup> CollectSupportInformation(IEnumerable<string> additionalFiles)
        {
            List<ISupportInformationGroup> groups = new List<ISupportInformationGroup>();

            Group general = new GeneralGroup("General Information");
            general.Add("Machine",
                Item.Of("Machine name", Environment.MachineName),
                Item.Of("User", Environment.UserName),
                Item.Of("Operating system", RuntimeInformation.OSDescription),
                Item.Of("64-bit operating system", Environment.Is64BitOperatingSystem.ToString()),
                Item.Of("Processors", Environment.ProcessorCount.ToString()),
                Item.Of(".NET", RuntimeInformation.FrameworkDescription),
                Item.Of("Collected", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            groups.Add(general);

            foreach (IInstallationSet set in this.sessionManager == null ? Enumerable.Empty<IInstallationSet>() : this.sessionManager.InstallationSets)
            {
                Group group = new SetGroup(set.DisplayName);
                group.Add("Installation Set",
                    Item.Of("Root directory", set.RootDirectory),
                    Item.Of("Kind", set.Type.ToString()),
                    Item.Of("Version", set.Version + (set.IsPreRelease ? " pre-release" : string.Empty)),
                    Item.Of("Platform", set.PlatformType.ToString()),
                    Item.Of("Active", set.IsActive.ToString()));
                group.Add("Products", set.Products.Select(p => Item.Of(p.DisplayName, p.Version)).ToArray());
                group.Add("License Files", set.LicenseFilePaths.Where(File.Exists).Select(Item.OfFile).ToArray());
                groups.Add(group);
            }

            List<string> files = new List<string>();
            if (!string.IsNullOrEmpty(this.logFolder) && Directory.Exists(this.logFolder))
            {
                files.AddRange(Directory.GetFiles(this.logFolder, "*.log"));
            }

            foreach (string extra in additionalFiles ?? Enumerable.Empty<string>())
            {
                if (Directory.Exists(extra))
                {
                    files.AddRange(Directory.GetFiles(extra, "*", SearchOption.AllDirectories));
                }
                else if (File.Exists(extra))
                {
                    files.Add(extra);
                }
            }

            Group logs = new GeneralGroup("Log Files");
            logs.Add("Files", files.Distinct().Select(Item.OfFile).ToArray());
            groups.Add(logs);
            return groups;
        }

        public void SaveAsZip(IEnumerable<ISupportInformationGroup> information, string zipFile)
        {
            using (ZipOutputStream zip = new ZipOutputStream(File.Create(zipFile)))
            {
                int index = 0;
                HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (ISupportInformationGroup group in information)
                {
                    StringBuilder text = new StringBuilder();
                    foreach (ISupportInformationCategory category in group.Categories)
                    {
                        text.AppendLine("[" + category.Name + "]");
                        foreach (ISupportInformationWrapper item in category.Items)
                        {
                            text.AppendLine(item.Name + ": " + item.Value);
                            if (item.FilePath != null && File.Exists(item.FilePath))
                            {
                                string name = "Files/" + Path.GetFileName(item.FilePath);
                                for (int n = 2; !names.Add(name); n++)
                                {
                                    name = "Files/" + n + "_" + Path.GetFileName(item.FilePath);
                                }

                                using (FileStream source = new FileStream(item.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                                {
                                    Write(zip, name, source);
                                }
                            }
                        }
                    }

                    string groupFile = string.Format("{0:00}_{1}.txt", index++, string.Concat(group.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)));
                    using (MemoryStream stream = new MemoryStream(Encoding.UTF8.GetBytes(text.ToString())))
                    {
                        Write(zip, groupFile, stream);
                    }
                }
            }
        }

        private static void Write(ZipOutputStream zip, string name, Stream source)
        {
            zip.PutNextEntry(new ZipEntry(name) { DateTime = DateTime.Now });
            source.CopyTo(zip);
            zip.CloseEntry();
        }

        private class Item : ISupportInformationWrapper
        {
            public string Name { get; private set; }

            public string Value { get; private set; }

            public string FilePath { get; private set; }

            internal static ISupportInformationWrapper Of(string name, string value)
            {
                return new Item() { Name = name, Value = value ?? string.Empty };
            }

            internal static ISupportInformationWrapper OfFile(string path)
            {
                return new Item() { Name = Path.GetFileName(path), Value = path, FilePath = path };
            }
        }

        private class Category : ISupportInformationCategory
        {
            public string Name { get; internal set; }

            public IList<ISupportInformationWrapper> Items { get; internal set; }
        }

        private class Group : ISupportInformationGroup
        {
            internal Group(string name)
            {
                this.Name = name;
                this.Categories = new List<ISupportInformationCategory>();
            }

            public string Name { get; private set; }

            public IList<ISupportInformationCategory> Categories { get; private set; }

            internal void Add(string name, params ISupportInformationWrapper[] items)
            {
                this.Categories.Add(new Category() { Name = name, Items = items.ToList() });
            }
        }

        private class GeneralGroup : Group, IGeneralSupportInformation
        {
            internal GeneralGroup(string name)
                : base(name)
            {
            }
        }

        private class SetGroup : Group, IInstallationSetSupportInformation
        {
            internal SetGroup(string name)
                : base(name)
            {
            }
        }
    }
}
