/*
 * Builds and manages one static table of runtime license rows for a WPF view, one row per license
 * entry read from each installation set's license files. ReadToCache fills the table. The
 * selection helpers keep a tri-state "select all" value in step with the row checkboxes. The
 * remove, activate and deactivate helpers change the backing file accessor, save it, and then ask
 * the RCP/HIL cloner to refresh its clone. Availability is checked in two steps:
 * ComputeAvailableDongles writes results into private unbound fields, and RefreshAvailableDongles
 * later copies them into bound properties and writes an XML snapshot. Edited and new rows wait in
 * two static queues until TriggerUIUpdates applies them to the table, while
 * RuntimeLicFileCopyCreator unpacks a copy of a license file so its IDs can be read without
 * touching the original.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO;
using torneTec.SessionManagerGUI.FileAccessor;
using System.Collections.ObjectModel;
using torneTec.SessionManagerInterfaces;
using System.Xml.Linq;
using System.ComponentModel;
using torneTec.SessionManagerGUI.LicenseLifeAccessor;
using torneTec.SessionManager;
using torneTec.SessionManagerGUI.Utils;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseInfoView
{
	/// <summary>
	/// One row of the license grid; change events are raised for IsSelected, IsLicenseAvailable,
	/// Note and IsActive, while the other display properties read straight from License and
	/// InstSet.
	/// </summary>
	public class RuntimeLicenseViewModel : INotifyPropertyChanged
	{
		#region Construction

		/// <summary>
		/// Chains to the parameterless constructor so Id and the defaults are set first; rows read
		/// from the same file are given the same accessor instance.
		/// </summary>
		internal RuntimeLicenseViewModel(IInstallationSet instSet, RuntimeLicenseFileAccessor accessor, RuntimeLicenseItem license)
			: this()
		{
			InstSet = instSet;
			Accessor = accessor;
			License = license;
		}

		public RuntimeLicenseViewModel()
		{
			// Starts at -1; nothing in this class assigns it afterwards.
			ParentId = -1;
			IsSelected = false;

			// Takes the next value of the shared static counter, so the first three rows get 0, 1
			// and 2; RefreshForRestore does not reset it, so ids keep growing across reloads.
			Id = ID++;
		}

		/// <summary>
		/// Formats the name into a pack URI under Resources, e.g. "Foo" becomes
		/// .../Resources/Foo.png; the "as" cast yields null if the converter returns something
		/// other than an ImageSource.
		/// </summary>
		private static ImageSource CreateImageSource(String image)
		{
			string mask = "pack://application:,,,/InstallationManager;component/Resources/{0}.png";
			ImageSource source = new ImageSourceConverter().ConvertFromString(String.Format(mask, image)) as ImageSource;
			return source;
		}

		#endregion

		#region Static methods

		/// <summary>
		/// Appends to Table without clearing it. Returns false if any file fails to parse or an
		/// exception escapes.
		/// </summary>
		internal static bool ReadToCache(ISessionManager sessionManager)
		{
			// Iterates over a copy of the installation sets rather than the manager's own
			// collection.
			List<IInstallationSet> list = new List<IInstallationSet>(sessionManager.InstallationSets);
			bool ok = true;

			try
			{
				foreach (var instSet in list)
				{
					// A local copy, so the RemoveAt below does not alter the installation set's
					// path list.
					List<string> licFiles = new List<string>(instSet.LicenseFilePaths);

					// treat runtime licenses...

					#region Handle RCP + HIL licenses

					if (instSet.IsRCPAndHILGreaterEqual72() && licFiles.Count == 2)
					{
						// Only when IsRCPAndHILGreaterEqual72 holds and there are exactly two
						// files is the cloner asked; on true, the second path is dropped and rows
						// come from the first file alone.
						if (RcpHilLicenseFileCloner.Instance.DemandClone(licFiles[0], licFiles[1]))
						{
							// simulate the InstSet has only 1 license file
							licFiles.RemoveAt(1);
						}
					}

					#endregion

					foreach (var licFilePath in licFiles)
					{
						// A fresh accessor per file; every row built from this file holds this
						// same instance.
						RuntimeLicenseFileAccessor accessor = new RuntimeLicenseFileAccessor();

						if (accessor.TryLoad(licFilePath))
						{
							foreach (var item in accessor.RuntimeLicenseItems)
							{
								var viewModel = new RuntimeLicenseViewModel(instSet, accessor, item);
								Table.Add(viewModel);
							}
						}
						else
						{
							// A parse failure is logged and marks the result false, but the loop
							// carries on with the next file.
							MessageHandler.Instance.WriteToLog(String.Format("Failed parsing runtime license: {0}", licFilePath), true);

							ok = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// An exception aborts the remaining sets; rows already added stay in Table.
				MessageHandler.Instance.WriteExceptionToLog("Failed runtime license view model to cache.", ex, true);

				ok = false;
			}

			return ok;
		}

		#endregion

		#region Non static properties

		public int Id { get; private set; }
		public int ParentId { get; set; }

		/// <summary>
		/// Shared by all instances and only ever incremented.
		/// </summary>
		private static int ID = 0;

		/// <summary>
		/// The single collection the view binds to; every static helper below reads or edits it.
		/// </summary>
		private static ObservableCollection<RuntimeLicenseViewModel> table = new ObservableCollection<RuntimeLicenseViewModel>();
		public static ObservableCollection<RuntimeLicenseViewModel> Table
		{
			get
			{
				return table;
			}
		}

		private bool? isSelected;
		/// <summary>
		/// Nullable so a checkbox can show an indeterminate state; the event fires only on an
		/// actual change.
		/// </summary>
		public bool? IsSelected
		{
			get
			{
				return isSelected;
			}
			set
			{
				if (isSelected != value)
				{
					isSelected = value;
					OnPropertyChanged("IsSelected");
				}
			}
		}

		internal RuntimeLicenseItem License { get; private set; }
		internal IInstallationSet InstSet { get; private set; }

		public string InstSetCategory
		{
			get
			{
				return InstSet.Type.ToString();
			}
		}

		public string InstSetDisplayName
		{
			get
			{
				// Produces "Name (root)"; SelectLicensesOfInstallation matches against this
				// combined string.
				return String.Format("{0} ({1})", InstSet.DisplayName, InstSet.RootDirectory);
			}
		}

		public string InstSetPath
		{
			get
			{
				return InstSet.RootDirectory;
			}
		}

		public string ExpirationDate
		{
			get
			{
				return License.ExpirationDate;
			}
		}

		public string IsExpired
		{
			get { return BoolToString(License.IsExpired); }
		}

		/// <summary>
		/// Shared by IsExpired, IsActive and the availability text, so all of them show "Yes" or
		/// "No".
		/// </summary>
		static private string BoolToString(bool value)
		{
			if (value)
			{
				return "Yes";
			}
			else
			{
				return "No";
			}
		}

		public string IsActive
		{
			get { return BoolToString(License.IsActive); }
		}

		public string LicenseID
		{
			get { return License.DongleNumber; }
		}

		/// <summary>
		/// Shown until SyncAvailableDongles replaces it with "Yes", "No" or "n/a".
		/// </summary>
		private string isLicenseAvailable = "Press 'Refresh available licenses' button.";
		public string IsLicenseAvailable
		{
			get { return isLicenseAvailable; }
			internal set
			{
				if (isLicenseAvailable != value)
				{
					isLicenseAvailable = value;
					OnPropertyChanged("IsLicenseAvailable");
				}
			}
		}

		public string Info
		{
			get { return License.Info; }
		}

		public string LicenseName
		{
			get { return License.Name; }
		}

		public string Kind
		{
			get { return License.KindAsString; }
		}

		public string Type
		{
			get { return License.TypeAsString; }
		}

		public string Version
		{
			get { return License.TrimmedVersion; }
		}

		#endregion

		#region INotifyPropertyChanged Implementation

		public event PropertyChangedEventHandler PropertyChanged;

		protected virtual void OnPropertyChanged(string propertyName)
		{
			if (this.PropertyChanged != null)
				this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		#endregion

		#region Non static methods

		/// <summary>
		/// Path of the file that backs this row, taken from the shared accessor.
		/// </summary>
		internal string Location
		{
			get { return Accessor.Path; }
		}

		internal RuntimeLicenseFileAccessor Accessor { get; private set; }

		/// <summary>
		/// Sets every row; each row whose value actually changes raises its own IsSelected event.
		/// </summary>
		internal static void SetIsSelectedForAll(bool? selectStatus)
		{
			foreach (var licenseItem in Table)
			{
				licenseItem.IsSelected = selectStatus;
			}
		}

		/// <summary>
		/// Computes the header state as if rtlvm already held newValue, while the other rows use
		/// their stored values and null rows are skipped. Example: with two other rows true and
		/// rtlvm going to false, both flags end false and null is returned.
		/// </summary>
		internal static bool? UpdateSelectAllRuntimeLic(RuntimeLicenseViewModel rtlvm, bool? oldValue, bool? newValue)
		{
			if (!newValue.HasValue)
			{
				return null;
			}

			Boolean allSelected = true;
			Boolean allUnselected = true;

			foreach (var licenseItem in RuntimeLicenseViewModel.Table)
			{
				if (licenseItem == rtlvm)
				{
					if (newValue.Value)
					{
						allUnselected = false;
					}
					else
					{
						allSelected = false;
					}
				}
				else
				{
					// test whether all child components are selected (if indeterminate, we don't mind)..
					if (!licenseItem.IsSelected.HasValue)
					{
						continue;
					}

					if (licenseItem.IsSelected.Value == true)
					{
						allUnselected = false;
					}
					else
					{
						allSelected = false;
					}
				}

				// Stops early once a mix is seen, since the result can then only be null.
				if (!allSelected && !allUnselected)
				{
					return null;
				}
			}

			// If the table is empty or every other row is null, both flags stay true and true is
			// returned.
			return allSelected;
		}

		/// <summary>
		/// Compute the IsSelected property, from the children items.
		/// </summary>
		/// <returns>True if all children are selected, false if none are selected and null if a mix was found. </returns>
		internal static bool? UpdateSelectAllRuntimeLic()
		{
			// An empty table, or one whose rows are all null, also yields true.
			bool allSelected = true;
			bool allUnselected = true;

			foreach (var licenseItem in RuntimeLicenseViewModel.Table)
			{
				// test whether all child components are selected (if indeterminate, we don't mind)..
				if (!licenseItem.IsSelected.HasValue)
				{
					continue;
				}

				if (licenseItem.IsSelected.Value == true)
				{
					allUnselected = false;
				}
				else
				{
					allSelected = false;
				}

				if (!allSelected && !allUnselected)
				{
					return null;
				}
			}

			return allSelected;
		}

		/// <summary>
		/// Collects the rows first, because removing from Table while enumerating it would throw.
		/// Each removed row saves its file once, so a file holding several removed rows is written
		/// several times, and the cloner is refreshed once at the end.
		/// </summary>
		internal static void RemoveSelectedLicenses()
		{
			List<RuntimeLicenseViewModel> toBeRemoved = new List<RuntimeLicenseViewModel>();

			foreach (var item in Table)
			{
				if (item.IsSelected == true)
				{
					toBeRemoved.Add(item);
				}
			}

			foreach (var item in toBeRemoved)
			{
				Table.Remove(item);
				item.Accessor.RemoveItem(item.License);
				item.Accessor.Save();
			}

			RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
		}

		/// <summary>
		/// Same pattern as RemoveSelectedLicenses, but keyed on License.IsExpired regardless of
		/// selection.
		/// </summary>
		internal static void RemoveExpiredLicenses()
		{
			List<RuntimeLicenseViewModel> toBeRemoved = new List<RuntimeLicenseViewModel>();

			foreach (var item in Table)
			{
				if (item.License.IsExpired)
				{
					toBeRemoved.Add(item);
				}
			}

			foreach (var item in toBeRemoved)
			{
				Table.Remove(item);
				item.Accessor.RemoveItem(item.License);
				item.Accessor.Save();
			}

			RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
		}

		/// <summary>
		/// Saving writes the row's whole file through the shared accessor; the event refreshes the
		/// "Yes"/"No" column. The cloner is not refreshed here, and the batch helpers below do that
		/// after their loops.
		/// </summary>
		internal void Activate()
		{
			License.IsActive = true;
			Accessor.Save();
			OnPropertyChanged("IsActive");
		}

		internal void DeActivate()
		{
			License.IsActive = false;
			Accessor.Save();
			OnPropertyChanged("IsActive");
		}

		/// <summary>
		/// Touches only rows that are selected and still active, so rows that are already inactive
		/// cause no extra save; the cloner refresh runs even if nothing changed.
		/// </summary>
		internal static void DeActivateSelectedLicenses()
		{
			foreach (var item in Table)
			{
				if (item.IsSelected == true && item.License.IsActive)
				{
					item.DeActivate();
				}
			}

			RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
		}

		internal static void ActivateSelectedLicenses()
		{
			foreach (var item in Table)
			{
				if (item.IsSelected == true && item.License.IsActive == false)
				{
					item.Activate();
				}
			}

			RcpHilLicenseFileCloner.Instance.UpdateRcpHilLicFileClone();
		}

		internal static bool RenewLicensesByKeyStore()
		{
			return RuntimeLicensePromoter.RenewLicensesByKeyStore(Table);
		}

		/// <summary>
		/// Builds the union of license IDs across the files in order of first appearance. At the
		/// first failing file it returns false, leaving the IDs gathered so far in the out list.
		/// </summary>
		internal static bool GetContainedLicenseIDs(List<String> licenseFilePaths, out List<String> licenseIDList)
		{
			bool ok = true;
			licenseIDList = new List<String>();

			foreach (var licenseFilePath in licenseFilePaths)
			{
				List<String> temp;
				if (GetContainedLicenseIDs(licenseFilePath, out temp))
				{
					foreach (var licenseID in temp)
					{
						if (!licenseIDList.Contains(licenseID))
						{
							licenseIDList.Add(licenseID);
						}
					}
				}
				else
				{
					ok = false;
					break;
				}
			}

			return ok;
		}

		/// <summary>
		/// If no working copy can be prepared the method returns true with an empty list; only a
		/// working copy that then fails to load returns false. Duplicate dongle numbers are listed
		/// once.
		/// </summary>
		internal static bool GetContainedLicenseIDs(String licenseFilePath, out List<String> licenseIDList)
		{
			bool ok = true;
			licenseIDList = new List<String>();

			string workingCopy;
			if (RuntimeLicFileCopyCreator.PrepareWorkingCopy(licenseFilePath, out workingCopy))
			{
				var accessor = new RuntimeLicenseFileAccessor();

				if (accessor.TryLoad(workingCopy))
				{
					foreach (var item in accessor.RuntimeLicenseItems)
					{
						if (!licenseIDList.Contains(item.DongleNumber))
						{
							licenseIDList.Add(item.DongleNumber);
						}
					}
				}
				else
				{
					ok = false;
				}
			}

			return ok;
		}

		internal static bool RenewLicensesByFile(string filePath)
		{
			return RuntimeLicensePromoter.RenewLicensesByFile(filePath, Table);
		}

		/// <summary>
		/// Queues this row so that TriggerUIUpdates removes and re-adds it, because the display
		/// getters raise no change events of their own.
		/// </summary>
		internal void UpdateContent(RuntimeLicenseItem item)
		{
			var newLicense = Accessor.UpdateContent(License, item);

			RemoveAndAddItems.Add(this);
		}

		/// <summary>
		/// Expects ComputeAvailableDongles to have run first, since it only copies the unbound
		/// results into the bound properties; it then writes the snapshot.
		/// </summary>
		internal static void RefreshAvailableDongles()
		{
			foreach(var item in Table)
			{
				item.SyncAvailableDongles();
			}

			DumpToDisk();
		}

		/// <summary>
		/// Write out the current licensing snapshot to the temp folder.
		/// </summary>
		internal static void DumpToDisk()
		{
			try
			{
				var appDir = ApplicationState.Instance.DemandSessionManagerTempFolder();
				var path = Path.Combine(appDir.FullName, "LicensingSnapshot.xml");

				FileInfo snapshotFile = new FileInfo(path);

				if (snapshotFile.Exists)
				{
					snapshotFile.Delete();
				}

				var xdoc = new XDocument();

				// Each LicenseItem is inserted directly after Current with AddAfterSelf, so the
				// items become siblings of Current and end up in reverse table order: rows A, B, C
				// give Current, C, B, A.
				xdoc.Add(new XElement("LicenseInfos"));

				XElement currentElement = new XElement("Current");

				currentElement.SetAttributeValue("Timestamp", DateTime.Now);

				xdoc.Root.Add(currentElement);

				foreach (var item in Table)
				{
					XElement element = new XElement("LicenseItem");
					element.SetAttributeValue("LicLine", item.License.LicenseFileLine);

					element.SetAttributeValue("LicenseName", item.LicenseName);
					element.SetAttributeValue("Version", item.Version);
					element.SetAttributeValue("LicenseId", item.LicenseID);

					element.SetAttributeValue("Kind", item.Kind);
					element.SetAttributeValue("Type", item.Type);
					element.SetAttributeValue("ExpirationDate", item.ExpirationDate);

					element.SetAttributeValue("Info", item.Info);

					element.SetAttributeValue("InstSetRoot", item.InstSet.RootDirectory);
					element.SetAttributeValue("InstSetDisplayName", item.InstSet.DisplayName);
					element.SetAttributeValue("InstSetCategory", item.InstSetCategory);

					element.SetAttributeValue("IsActive", item.IsActive);
					element.SetAttributeValue("IsExpired", item.IsExpired);
					// Reads the backing field, which holds the same text as IsLicenseAvailable.
					element.SetAttributeValue("IsAvailable", item.isLicenseAvailable);

					element.SetAttributeValue("Note", item.Note);

					currentElement.AddAfterSelf(element);
				}

				var guiReport = Path.Combine(appDir.FullName, "LicensingSnapshot.xml");
				xdoc.Save(guiReport, SaveOptions.None);

				// Grants modify rights to everyone on the written file.
				SystemService.AddModifyRightForEveryone(new FileInfo(guiReport));
			}
			catch (Exception ex)
			{
				MessageHandler.Instance.WriteExceptionToLog("Failed writing licensing snapshot.", ex, true);
			}
		}

		/// <summary>
		/// synchronize the properties of this RuntimeLicenseViewModel with the unbound properties of the groupd RuntimeLicenseViewModel instances.
		/// </summary>
		private void SyncAvailableDongles()
		{
			// A null result becomes "n/a", while true or false become "Yes" or "No"; the note is
			// copied in every case.
			if (this.UnboundIsLicenseAvailable != null)
			{
				switch (this.UnboundIsLicenseAvailable.GetValueOrDefault())
				{
					case false:
					case true:
						this.IsLicenseAvailable = BoolToString(this.UnboundIsLicenseAvailable.Value);
						break;
				}
			}
			else
			{
				this.IsLicenseAvailable = "n/a";
			}

			this.Note = this.UnboundNote;
		}

		/// <summary>
		/// Filled by ComputeAvailableDongles without raising events; nothing reaches the view until
		/// SyncAvailableDongles copies them.
		/// </summary>
		private Nullable<Boolean> UnboundIsLicenseAvailable { get; set; }
		private String UnboundNote { get; set; }

		/// <summary>
		/// Resets each row's unbound result and then checks by license type. FlexNet rows query a
		/// server taken from license.dat, Wibu rows use the shared accessor set up once per call,
		/// Free rows count as available and other types get null with a note. The reportTable
		/// remembers a connection failure per server so that later rows for the same server skip
		/// the query.
		/// </summary>
		internal static void ComputeAvailableDongles()
		{
			var wibuAccessor = WibuLifeAccessor.Instance;

			wibuAccessor.Initialize(ApplicationState.Instance.SessionManager);

			var reportTable = new Dictionary<String, int>();
			foreach (var vm in Table)
			{
				vm.UnboundIsLicenseAvailable = null;
				vm.UnboundNote = String.Empty;

				switch (vm.License.Type)
				{
					case RuntimeLicenseItem.LicenseType.FlexNet:
						{
							// With one argument Path.Combine just returns the string, so a row
							// file in C:\X gives C:\X\license.dat.
							var licenseFile = Path.Combine(Path.GetDirectoryName(vm.Accessor.Path) + "\\license.dat");

							var alreadyReported = false;

							var headerKey = "";
							string host, hostId, port;

							if (NetLicenseFileAccessor.Read(licenseFile, out host, out hostId, out port))
							{
									// Key joins host, host ID and port, e.g. "a", "b", "1" give
									// "a#b#1"; rows sharing a server share a key.
									headerKey = String.Format("{0}#{1}#{2}", host, hostId, port);

								int lastErrorCodeForLicFile;
								// Only the two codes recorded below cause a skip; the row is
								// marked unavailable with a note naming the server.
								if (reportTable.TryGetValue(headerKey, out lastErrorCodeForLicFile))
								{
									// -15: Cannot connect to license server system
									if (lastErrorCodeForLicFile == -15)
									{
										vm.UnboundIsLicenseAvailable = false;
										vm.UnboundNote = "Omitted attempt: already detected 'Cannot connect to license server system.'" + String.Format(" Host: '{0}' HostID: '{1}' Port: '{2}'", host, hostId, port);

										alreadyReported = true;
									}

									// -96: License server machine is down or not responding.
									else if (lastErrorCodeForLicFile == -96)
									{
										vm.UnboundIsLicenseAvailable = false;
										vm.UnboundNote = "Omitted attempt: already detected 'License server machine is down or not responding.'" + String.Format(" Host: '{0}' HostID: '{1}' Port: '{2}'", host, hostId, port);

										alreadyReported = true;
									}
								}
							}

							if (!alreadyReported)
							{
								var accessor = new FlexNetLifeAccessor();

								// If Initialize fails, the result stays null and the note stays
								// empty, which SyncAvailableDongles turns into "n/a".
								if (accessor.Initialize(vm))
								{
									vm.UnboundIsLicenseAvailable = accessor.IsAvailable();

									// An undetermined result counts as unavailable, with the
									// accessor's error text as the note.
									if (vm.UnboundIsLicenseAvailable == null)
									{
										vm.UnboundIsLicenseAvailable = false;
										vm.UnboundNote = accessor.Error;
									}

									if (accessor.IsErrorCannotConnectLicenseServer)
									{
										// The ContainsKey check keeps the first code recorded for
										// a server.
										if (!reportTable.ContainsKey(headerKey))
										{
											// -15: Cannot connect to license server system
											reportTable[headerKey] = -15;
										}
									}
									else if (accessor.IsErrorLicenseServerDown)
									{
										if (!reportTable.ContainsKey(headerKey))
										{
											// -96: License server machine is down or not responding.
											reportTable[headerKey] = -96;
										}
									}

									// Dispose runs only on the path where Initialize succeeded.
									accessor.Dispose();
								}
							}
						}
						break;

					case RuntimeLicenseItem.LicenseType.Wibu:
						{
							string note;
							vm.UnboundIsLicenseAvailable = wibuAccessor.IsAvailable(vm, out note);
							vm.UnboundNote = note;
						}
						break;

					case RuntimeLicenseItem.LicenseType.Free:
						vm.UnboundIsLicenseAvailable = true;
						break;

					default:
						vm.UnboundIsLicenseAvailable = null;
						vm.UnboundNote = "Unknown license type.";
						break;
				}
			}
		}

		private string note = String.Empty;
		public string Note
		{
			get
			{
				return note;
			}
			set
			{
				if (note != value)
				{
					note = value;
					OnPropertyChanged("Note");
				}
			}
		}

		/// <summary>
		/// Removing and re-adding moves each edited row to the end of Table and makes bound views
		/// redraw it; queued new rows are appended after that and both queues are emptied.
		/// UpdateContent and AddContent show nothing until this runs.
		/// </summary>
		internal static void TriggerUIUpdates()
		{
			foreach (var item in RemoveAndAddItems)
			{
				Table.Remove(item);
				Table.Add(item);
			}
			RemoveAndAddItems.Clear();

			foreach (var item in AddItems)
			{
				Table.Add(item);
			}
			AddItems.Clear();
		}

		#region ManageBackup

		internal static String CreateBaseline(String userAnnotation, String toolAnnotation)
		{ 
			return LicenseBackupManager.Instance.CreateBaseline(userAnnotation, toolAnnotation);
		}

		/// <summary>
		/// The name must match the combined "Name (root)" text, not the bare display name.
		/// </summary>
		internal static void SelectLicensesOfInstallation(bool newValue, string name)
		{
			foreach (var item in Table)
			{
				if (item.InstSetDisplayName == name)
				{
					item.IsSelected = newValue;
				}
			}
		}

		/// <summary>
		/// Clears the table, the cloner state and both pending queues before rereading, because
		/// ReadToCache only appends; its result is ignored.
		/// </summary>
		internal static void RefreshForRestore()
		{
			Table.Clear();
			RcpHilLicenseFileCloner.Instance.Clear();
			RemoveAndAddItems.Clear();
			AddItems.Clear();
			ReadToCache(ApplicationState.Instance.SessionManager);
		}

		public static ObservableCollection<LicenseBackupItem> LicenseBackups
		{
			get
			{
				// Asks the backup manager afresh on every read.
				return LicenseBackupManager.Instance.GetLicenseBackupItems();
			}
		}

		internal static void SyncLicenseBackupWithDisk(List<LicenseBackupItem> toBeSynchronized, List<LicenseBackupItem> toBeDeleted)
		{
			LicenseBackupManager.Instance.SyncLicenseBackupWithDisk(toBeSynchronized, toBeDeleted);
		}

		#endregion

		#endregion

		#region Methods to add licenses

		/// <summary>
		/// Rows in the indeterminate state are not reported; only true counts.
		/// </summary>
		internal static List<RuntimeLicenseViewModel> ReportSelectedRuntimeLicenses()
		{
			List<RuntimeLicenseViewModel> result = new List<RuntimeLicenseViewModel>();

			foreach (var item in Table)
			{
				if (item.IsSelected == true)
				{
					result.Add(item);
				}
			}

			return result;
		}

		/// <summary>
		/// The accessor adds the item to its file content and a row is built for it, but the row
		/// stays in AddItems and is not in Table until TriggerUIUpdates.
		/// </summary>
		internal static RuntimeLicenseViewModel AddContent(IInstallationSet instSet, RuntimeLicenseFileAccessor accessor, RuntimeLicenseItem item)
		{
			var newLicense = accessor.AddContent(item);

			RuntimeLicenseViewModel newItem = new RuntimeLicenseViewModel(instSet, accessor, newLicense);

			AddItems.Add(newItem);

			return newItem;
		}

		internal enum RenewAndAddStrategy
		{
			Initial,
			Unknown,
			ForceAddAll,
			AddAccordingInstalledLicense
		}

		/// <summary>
		/// Pending queues that TriggerUIUpdates drains and RefreshForRestore clears.
		/// </summary>
		private static List<RuntimeLicenseViewModel> RemoveAndAddItems = new List<RuntimeLicenseViewModel>();
		private static List<RuntimeLicenseViewModel> AddItems = new List<RuntimeLicenseViewModel>();

		#endregion

		#region PromoteAndAdd

		internal static bool PromoteAndAddLicenses(List<String> selectedLicenseIDs, List<IInstallationSet> selectedInstallationSets, List<string> licenseFiles, RenewAndAddStrategy strategy)
		{
			return RuntimeLicenseAdder.RenewAndAddLicenses(selectedLicenseIDs, selectedInstallationSets, licenseFiles, strategy, RuntimeLicenseViewModel.Table);
		}

		#endregion PromoteAndAdd 
	}

	#region Internal classes

	internal static class RuntimeLicFileCopyCreator
	{
		/// <summary>
		/// Deletes the whole TempForRenewAndAdd folder, ignoring failures, then recreates it, so a
		/// working copy returned by an earlier call can disappear. The file is copied into a random
		/// subfolder and handled by its lowercased extension. Any other extension or any exception
		/// gives false with an empty path.
		/// </summary>
		internal static bool PrepareWorkingCopy(String filePath, out String workingCopy)
		{
			try
			{
				var licenseFile = new FileInfo(filePath);

				var appDir = ApplicationState.Instance.DemandSessionManagerTempFolder();
				var sessionManagerWorkingCopyFolder = Path.Combine(appDir.FullName, "TempForRenewAndAdd");

				var sessionManagerWorkingCopyFolderInfo = new DirectoryInfo(sessionManagerWorkingCopyFolder);

				if (sessionManagerWorkingCopyFolderInfo.Exists)
				{
					try
					{
						SystemService.AddModifyRightForEveryone(sessionManagerWorkingCopyFolderInfo);
						sessionManagerWorkingCopyFolderInfo.Delete(true);
					}
					catch (Exception)
					{
						// backup update is ongoing, etc.
					}
				}

				sessionManagerWorkingCopyFolderInfo.Create();
				SystemService.AddModifyRightForEveryone(sessionManagerWorkingCopyFolderInfo);

				// A random subfolder keeps this copy apart from leftovers if the delete above
				// failed.
				var tempName = Path.GetRandomFileName();

				var uniqueTempFolderInfo = sessionManagerWorkingCopyFolderInfo.CreateSubdirectory(tempName);

				SystemService.AddModifyRightForEveryone(uniqueTempFolderInfo);

				var tempWorkingFile = licenseFile.CopyTo(Path.Combine(uniqueTempFolderInfo.FullName, licenseFile.Name), true);

				SystemService.AddModifyRightForEveryone(tempWorkingFile);

				var ext = tempWorkingFile.Extension.ToLower();
				switch (ext)
				{
					case ".zip":
						return PrepareZip(tempWorkingFile, false, out workingCopy);

					case ".piz":
						return PrepareZip(tempWorkingFile, true, out workingCopy);

					case ".dsp":
						return PrepareDspFile(tempWorkingFile, out workingCopy);
				}

				workingCopy = String.Empty;

				return false;
			}
			catch (Exception)
			{
				workingCopy = String.Empty;
				return false;
			}
		}

		/// <summary>
		/// A .piz file is renamed to .zip in place before extraction. The contents land beside the
		/// archive, extraction errors are logged, and the search for license.dsp still runs.
		/// GetFiles looks in that folder only and needs exactly one match.
		/// </summary>
		private static bool PrepareZip(FileInfo file, bool pizFile, out String workingCopy)
		{
			String filePath;

			if (pizFile)
			{
				filePath = Path.GetFileNameWithoutExtension(file.FullName) + ".zip";
				filePath = Path.Combine(file.Directory.FullName, filePath);
				file.MoveTo(filePath);
			}
			else
			{
				filePath = file.FullName;
			}

			try
			{
				ICSharpCode.SharpZipLib.Zip.FastZip fastZip = new ICSharpCode.SharpZipLib.Zip.FastZip();
				fastZip.CreateEmptyDirectories = true;
				fastZip.RestoreAttributesOnExtract = true;
				fastZip.RestoreDateTimeOnExtract = true;

				String filter = null; // we like to get all

				fastZip.ExtractZip(filePath, file.Directory.FullName, filter);
			}
			catch (Exception ex)
			{
				MessageHandler.Instance.WriteExceptionToLog("Failed to unzip the keystoreitem.", ex, true);
			}

			var licenseDspInZipArchive = file.Directory.GetFiles("license.dsp");
			if (licenseDspInZipArchive.Length == 1)
			{
				return PrepareDspFile(licenseDspInZipArchive[0], out workingCopy);
			}

			workingCopy = String.Empty;

			// could not find license.dsp in working zip archive
			return false;
		}

		/// <summary>
		/// Succeeds only when the file name is license.dsp, compared case-insensitively, and the
		/// accessor can load it; otherwise the path stays empty and false is returned.
		/// </summary>
		private static bool PrepareDspFile(FileInfo file, out String workingCopy)
		{
			workingCopy = String.Empty;

			bool ok = false;

			if (Path.GetFileName(file.FullName).ToLower() == "license.dsp")
			{
				RuntimeLicenseFileAccessor workerAccessor = new RuntimeLicenseFileAccessor();

				if (workerAccessor.TryLoad(file.FullName))
				{
					workingCopy = file.FullName;
					return true;
				}
			}

			return ok;
		}
	}

	#endregion
}
