/*
 * Drives the logic behind the licences tab: the runtime licence table and its selection actions,
 * dongle availability, licence baselines, the key store and key disk table, and the server lines
 * of network licence files. RuntimeLicenseViewModel, NetLicenseViewModel, KeyDiskViewModel,
 * KeyStore and LicenseBackupManager are reached through statics and singletons. Because that state
 * carries over between tests, Dispose empties the key disk table and the key store, and the
 * runtime tests refill their table with RefreshForRestore before acting on it. Each test builds
 * its own TestData installations, and Row finds a table row by licence name and installation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using torneTec.SessionManagerGUI;
using torneTec.SessionManagerGUI.FileAccessor;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.LicenseKeyStore;
using torneTec.SessionManagerGUI.Utils;
using Xunit;

namespace InstallationManager.Tests
{
    // The handlers of LicenseInfoView name WPF types and can't run here; these tests go through the view models,
    // file accessors, key store and baseline manager the handlers call.
    public class LicensesTabTests : IDisposable
    {
        public void Dispose()
        {
            // The table and the key store are static, so clearing them keeps the items of one test
            // out of the next.
            KeyDiskViewModel.Table.Clear();
            KeyStore.Instance.Clear();
        }

        private static KeyStoreItem AddToKeyStore(string path)
        {
            // Add returns an id and reports a duplicate through the out flag, which this helper
            // ignores; GetById turns the id into the stored item.
            return KeyStore.Instance.GetById(KeyStore.Instance.Add(path, out bool duplicate));
        }

        private static RuntimeLicenseViewModel Row(string name, string installation)
        {
            // Display names carry a suffix in parentheses, so matching the name plus " (" keeps
            // one set name from matching a longer name that starts with it.
            return RuntimeLicenseViewModel.Table.Single(r => r.LicenseName == name && r.InstSetDisplayName.StartsWith(installation + " ("));
        }

        [Fact]
        public void RenewByFileReplacesAWeakerLicenseOfTheSameName()
        {
            using (TestData data = new TestData())
            {
                RuntimeLicenseViewModel.RefreshForRestore();
                Directory.CreateDirectory(data.PathOf("renewal"));
                string renewal = data.PathOf("renewal/license.dsp");
                File.WriteAllLines(renewal, new[]
                {
                    "TL_Autosar: FULL, , , Autosar module, #W123456, 5.2",
                    "TL_Autosar: FULL, , , Other dongle, #W999, 5.2",
                });

                // The renewal file has one line for a dongle of the installed set and one for an
                // unknown dongle. After renewal the installed file must hold the first line, and
                // neither the line it replaced nor the second.
                Assert.True(RuntimeLicenseViewModel.RenewLicensesByFile(renewal));
                RuntimeLicenseViewModel.TriggerUIUpdates();

                string[] lines = File.ReadAllLines(data.PathOf("Sets/TargetLink_5.2/Licenses/license.dsp"));
                Assert.Contains("TL_Autosar: FULL, , , Autosar module, #W123456, 5.2", lines);
                Assert.DoesNotContain(lines, l => l.Contains("12/31/2099") || l.Contains("#W999"));
            }
        }

        [Fact]
        public void SelectedAndExpiredLicensesAreExcludedIncludedAndRemoved()
        {
            using (TestData data = new TestData())
            {
                string file = data.PathOf("Sets/TargetLink_5.2/Licenses/license.dsp");
                RuntimeLicenseViewModel.RefreshForRestore();
                // Every row is deselected first so only the chosen free licence row is acted on.
                RuntimeLicenseViewModel.SetIsSelectedForAll(false);
                Row("TL_Free", "TargetLink 5.2").IsSelected = true;

                // Deactivation comments out the line in the file and sets the row's IsActive text
                // to No; activation must then restore the original line as the file's first line.
                RuntimeLicenseViewModel.DeActivateSelectedLicenses();
                Assert.Contains("# TL_Free: FULL, , , Viewer, #F0, 5.2", File.ReadAllLines(file));
                Assert.Equal("No", Row("TL_Free", "TargetLink 5.2").IsActive);
                RuntimeLicenseViewModel.ActivateSelectedLicenses();
                Assert.Equal("TL_Free: FULL, , , Viewer, #F0, 5.2", File.ReadAllLines(file)[0]);

                // Removing the selected row and then the expired ones deletes the free and demo
                // lines, leaves three lines in the file and drops the demo row from the table.
                RuntimeLicenseViewModel.RemoveSelectedLicenses();
                RuntimeLicenseViewModel.RemoveExpiredLicenses();
                string[] lines = File.ReadAllLines(file);
                Assert.DoesNotContain(lines, l => l.StartsWith("TL_Free") || l.StartsWith("TL_Demo"));
                Assert.Equal(3, lines.Length);
                Assert.DoesNotContain(RuntimeLicenseViewModel.Table, r => r.LicenseName == "TL_Demo");
            }
        }

        [Fact]
        public void WibuLicensesAreAvailableOnlyWithTheirDongle()
        {
            using (TestData data = new TestData())
            {
                RuntimeLicenseViewModel.RefreshForRestore();
                // Available dongles are computed before each row's availability is refreshed. A
                // row whose dongle is missing must read No with a note, and a licensing snapshot
                // file must appear in the temp folder.
                RuntimeLicenseViewModel.ComputeAvailableDongles();
                RuntimeLicenseViewModel.RefreshAvailableDongles();

                Assert.Equal("Yes", Row("RTI", "RCP and HIL 2024-B").IsLicenseAvailable);
                Assert.Equal("No", Row("ConfigurationDesk", "RCP and HIL 2024-B").IsLicenseAvailable);
                Assert.Equal("WIBU execution key not found or invalid.", Row("ConfigurationDesk", "RCP and HIL 2024-B").Note);
                Assert.Equal("Yes", Row("TL_Free", "TargetLink 5.2").IsLicenseAvailable);
                Assert.Equal("No", Row("TL_Network", "TargetLink 5.2").IsLicenseAvailable);
                Assert.True(File.Exists(Path.Combine(ApplicationState.Instance.DemandSessionManagerTempFolder().FullName, "LicensingSnapshot.xml")));
            }
        }

        [Fact]
        public void BaselinesAreCreatedRestoredAndDeleted()
        {
            using (TestData data = new TestData())
            {
                Assert.True(ApplicationState.Instance.TryGetAppDataPath(out DirectoryInfo appData));
                string file = data.PathOf("Sets/RCP_HIL_2024-B/Licenses/license.dsp");
                string original = File.ReadAllText(file);
                CultureInfo culture = CultureInfo.CurrentCulture;
                try
                {
                    // A user whose AM/PM designators are not English's; the baseline is read back at the next start.
                    CultureInfo.CurrentCulture = new CultureInfo("ja-JP");
                    // The manager is started and the baseline is created while the changed culture
                    // is active.
                    LicenseBackupManager.Instance.Initialize();
                    Thread.Sleep(1100);
                    // The test requires a non-empty result from CreateBaseline.
                    Assert.NotEqual(string.Empty, LicenseBackupManager.Instance.CreateBaseline("before the change", "test"));
                    // The licence file is changed after the baseline so the later restore has
                    // something to undo.
                    File.WriteAllText(file, "RTI: FULL, , , changed, #W123456, 7.4\n");
                    LicenseBackupItem created = LicenseBackupManager.Instance.GetLicenseBackupItems().Single(b => b.Annotation == "before the change");
                    // Clearing the annotation and syncing the item as changed writes that change
                    // to disk, so the reload must show a null annotation.
                    created.Annotation = null;
                    LicenseBackupManager.Instance.SyncLicenseBackupWithDisk(new List<LicenseBackupItem> { created }, new List<LicenseBackupItem>());
                    // Setting the private static instance to null makes the next Instance access
                    // build a new manager, which must read the baselines back from disk under the
                    // changed culture.
                    typeof(LicenseBackupManager).GetField("theInstance", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
                    LicenseBackupManager.Instance.Initialize();

                    LicenseBackupItem baseline = LicenseBackupManager.Instance.GetLicenseBackupItems().Single(b => b.ToolAnnotation == "test");
                    Assert.Null(baseline.Annotation);
                    // Restoring by timestamp must bring back the file text captured before the
                    // change, and this tool-made baseline must not be deletable by the user.
                    Assert.True(LicenseBackupManager.Instance.Restore(baseline.TimeStamp));
                    Assert.Equal(original, File.ReadAllText(file));
                    Assert.False(baseline.CanUserDelete);

                    // Passing the baseline in the deleted list removes it from the manager and
                    // removes its folder beside the licence file.
                    LicenseBackupManager.Instance.SyncLicenseBackupWithDisk(new List<LicenseBackupItem>(), new List<LicenseBackupItem> { baseline });
                    Assert.DoesNotContain(LicenseBackupManager.Instance.GetLicenseBackupItems(), b => b.ToolAnnotation == "test");
                    Assert.False(Directory.Exists(Path.Combine(Path.GetDirectoryName(file), "LicBackup", baseline.UniqueName)));
                }
                finally
                {
                    CultureInfo.CurrentCulture = culture;
                    // The culture is set back first, and then the backup folder under app data is
                    // removed so baselines do not carry over into later tests.
                    Directory.Delete(Path.Combine(appData.FullName, "LicenseConfigBackup"), true);
                }
            }
        }

        [Fact]
        public void LicencesAreReadAfterTheFilesAreNormalised()
        {
            using (TestData data = new TestData())
            {
                // App's start: the licence files are normalised, then KeyStore.Initialize reads them. Its first step
                // makes the key store folder in %ProgramData%, so the test runs the steps that read the licences.
                RuntimeLicenseViewModel.Table.Clear();
                // Both tables are emptied so the counts come only from the reads below.
                NetLicenseViewModel.Clear();
                // Normalising must succeed. The private cache readers are then called through
                // reflection, and the tables must hold ten runtime rows and six network rows.
                Assert.True(new RuntimeLicenseFileNormalizer().NormalizeAllRuntimeLicenseFiles(data.Server));
                Assert.True((bool)TestData.CallPrivate(typeof(KeyStore), KeyStore.Instance, "ReadRuntimeLicensesToCache"));
                Assert.True((bool)TestData.CallPrivate(typeof(KeyStore), KeyStore.Instance, "ReadNetworkLicensesToCache"));
                Assert.Equal(10, RuntimeLicenseViewModel.Table.Count);
                Assert.Equal(6, NetLicenseViewModel.Table.Count);
            }
        }

        [Fact]
        public void KeyStoreTakesKeyRuntimeAndZipFilesOnce()
        {
            using (TestData data = new TestData())
            {
                string keys = data.PathOf("keys.dsp");
                // A key file line here has four comma-separated fields, unlike the six of a
                // runtime licence line.
                File.WriteAllText(keys, "1202, 24.2, TargetLink, 5.2\n");
                string zip = data.PathOf("disk.zip");
                // FastZip packs the set's licence folder without recursion and with no filter, so
                // the zip holds that folder's top-level files.
                new FastZip().CreateZip(zip, data.PathOf("Sets/TargetLink_5.2/Licenses"), false, null);

                KeyStoreItem keyFile = AddToKeyStore(keys);
                KeyStoreItem runtime = AddToKeyStore(data.PathOf("Sets/TargetLink_5.2/Licenses/license.dsp"));
                KeyStoreItem disk = AddToKeyStore(zip);
                // Adding the same key file again must be flagged as a duplicate.
                KeyStore.Instance.Add(keys, out bool duplicate);

                Assert.True(duplicate);
                Assert.Equal(FileKind.KeyFile, keyFile.Kind);
                Assert.Equal(FileKind.RuntimeFile, runtime.Kind);
                Assert.True(runtime.Valid);
                Assert.Equal(FileKind.ZipFile, disk.Kind);
                Assert.True(disk.Valid);
                // The zip is opened as a container, and its single child must be recognised as a
                // runtime file.
                Assert.Equal(FileKind.RuntimeFile, disk.Children.Single().Kind);
            }
        }

        [Fact]
        public void AnnotationOfAFileInsideAZipIsSavedWithTheZip()
        {
            using (TestData data = new TestData())
            {
                string zip = data.PathOf("disk.zip");
                new FastZip().CreateZip(zip, data.PathOf("Sets/TargetLink_5.2/Licenses"), false, null);
                KeyStoreItem disk = AddToKeyStore(zip);
                // Adding the zip to the key disk table also adds a row for its child, linked to it
                // through Parent.
                KeyDiskViewModel.Add(disk);

                KeyDiskViewModel child = KeyDiskViewModel.Table.Single(k => k.HasParent && k.Parent.Item == disk);
                child.Annotation = "inside the zip";
                // Saving the child's annotation must store it with the zip, because after the key
                // store is reread from disk the zip's child carries it.
                child.SaveChangesToDisk();

                Assert.True(KeyStore.Instance.ReadKeystoreToCache());
                Assert.Equal("inside the zip", KeyStore.Instance.GetById(disk.Uuid).Children.Single().Annotation);
            }
        }

        [Fact]
        public void SelectedKeyFilesAreMergedIntoOneKeysDsp()
        {
            using (TestData data = new TestData())
            {
                // Releases are loaded so that the Releases column checked at the end can be
                // filled.
                ReleasesAccessor.Instance.Initialize();
                string keys = data.PathOf("keys.dsp");
                // The first key file starts with a comment line, and a third key file is added to
                // the table below but never selected.
                File.WriteAllLines(keys, new[] { "; keys of 2024-B", "1202, 24.2, TargetLink, 5.2", "1202, 24.2, ConfigurationDesk, 7.4" });
                Directory.CreateDirectory(data.PathOf("other"));
                string otherKeys = data.PathOf("other/keys.dsp");
                File.WriteAllText(otherKeys, "1101, 23.1, ControlDesk, 7.9\n");
                Directory.CreateDirectory(data.PathOf("unselected"));
                File.WriteAllText(data.PathOf("unselected/keys.dsp"), "1101, 23.1, AutomationDesk, 6.9\n");
                KeyStoreItem keyFile = AddToKeyStore(keys);
                KeyStoreItem other = AddToKeyStore(otherKeys);
                foreach (KeyStoreItem item in new[] { keyFile, other, AddToKeyStore(data.PathOf("unselected/keys.dsp")) })
                {
                    KeyDiskViewModel.Add(item);
                }

                // MergeKeyDisk names WPF types; its first step merges the keys of the selected key files into keys.dsp.
                KeyDiskViewModel.Table.Single(k => k.Item == keyFile).IsSelected = true;
                KeyDiskViewModel.Table.Single(k => k.Item == other).IsSelected = true;
                DirectoryInfo mergeFolder = Directory.CreateDirectory(data.PathOf("merge"));
                object[] args = { mergeFolder, mergeFolder, null };
                // MergeKeyFile is private and static, so it is called through reflection with no
                // instance. Only the keys of the two selected files may appear in merge/keys.dsp,
                // in file order, with the comment line and the unselected key left out.
                Assert.True((bool)TestData.CallPrivate(typeof(KeyDiskViewModel), null, "MergeKeyFile", args));
                InstallationKeyFileAccessor merged = new InstallationKeyFileAccessor();
                Assert.True(merged.TryLoad(data.PathOf("merge/keys.dsp")));
                Assert.Equal(new[] { "TargetLink", "ConfigurationDesk", "ControlDesk" }, merged.KeyFileItems.Select(k => k.KeyName));
                Assert.Equal("torneTec Release 2024-B", KeyDiskViewModel.Table.Single(k => k.Item == keyFile).Releases);
            }
        }

        [Fact]
        public void ImportedKeyStoreReplacesTheKeyStore()
        {
            using (TestData data = new TestData())
            {
                string keys = data.PathOf("keys.dsp");
                File.WriteAllText(keys, "1202, 24.2, TargetLink, 5.2\n");
                KeyStoreItem keyFile = AddToKeyStore(keys);

                // KeyStore.Export names WPF types; the export is the zip of the key store folder.
                string export = data.PathOf("keystore.zip");
                // Recursing packs the whole key store folder as it is before the runtime file is
                // added and the key file is cleared.
                new FastZip().CreateZip(export, KeyStore.Instance.KeyStoreRoot.FullName, true, null);
                AddToKeyStore(data.PathOf("Sets/TargetLink_5.2/Licenses/license.dsp"));
                KeyStore.Instance.Clear(keyFile);

                // The import replaces the store with the zip's contents, so after rereading, only
                // the original key file remains, with its original id.
                Assert.True(KeyStore.Instance.ImportReplaceKeyStore(export));
                Assert.True(KeyStore.Instance.ReadKeystoreToCache());
                Assert.Equal(FileKind.KeyFile, KeyStore.Instance.Items.Single().Kind);
                Assert.Equal(keyFile.Uuid, KeyStore.Instance.Items.Single().Uuid);
            }
        }

        [Fact]
        public void NetworkLicenseServerIsReadAndWrittenBack()
        {
            using (TestData data = new TestData())
            {
                string licenseDat = data.PathOf("Sets/RCP_HIL_2024-B/Licenses/license.dat");
                // Read parses the server line of a license.dat into host, host id and port.
                Assert.True(NetLicenseFileAccessor.Read(licenseDat, out string host, out string hostId, out string port));
                Assert.Equal(("licserver.example.com", "ANY", "27000"), (host, hostId, port));

                NetLicenseViewModel.Clear();
                // ReadToCache builds the network rows from the test server's sets; the set's
                // license.dat must exist after the read, and the other set's row must be
                // read-only.
                Assert.True(NetLicenseViewModel.ReadToCache(data.Server));
                NetLicenseViewModel controlDesk = NetLicenseViewModel.Table.Single(n => n.InstallationName == "ControlDesk 2023-A");
                Assert.True(controlDesk.IsNetworkLicense);
                Assert.True(File.Exists(data.PathOf("Sets/ControlDesk_2023-A/Licenses/license.dat")));
                Assert.True(NetLicenseViewModel.Table.Single(n => n.InstallationName == "RCP and HIL 2024-B").IsReadOnly);

                controlDesk.IsSelected = true;
                // Only selected rows are written; the file must read back with the new host and
                // port, and a .bak copy must sit beside it.
                NetLicenseViewModel.SetLicServerAndPortForSelected("localhost", "27001");
                Assert.True(NetLicenseFileAccessor.Read(data.PathOf("Sets/ControlDesk_2023-A/Licenses/license.dat"), out host, out hostId, out port));
                Assert.Equal(("localhost", "27001"), (host, port));
                Assert.True(File.Exists(data.PathOf("Sets/ControlDesk_2023-A/Licenses/license.dat.bak")));
            }
        }
    }
}
