namespace torneTec.SessionManagerGUI.SessionManagerView
{
	using torneTec.SessionManagerInterfaces;
	using torneTec.SessionManagerGUI.Properties;
	using System.Text;
	using System.IO;
	using System.Windows;

	/// <summary>
	/// Class MocTornetecClassicIntegrator.
	/// </summary>
	public class MocTornetecClassicIntegrator : ITornetecClassicIntegrator
	{
		/// <summary>
		/// The reasons why the last check refused to modify the torneTec classic installation.
		/// </summary>
		private string refusalReasons;

		/// <summary>
		/// Initializes a new instance of the <see cref="MocTornetecClassicIntegrator"/> class.
		/// </summary>
		/// <param name="tornetec">The tornetec.</param>
		public MocTornetecClassicIntegrator(IInstallationSet tornetec, InstallationSetInfo currentInstSet)
		{
			this.InstSetTornetec = tornetec;
			// Only the root path of the current set is kept; it replaces the placeholder in the
			// written config files.
			this.MocRoot = currentInstSet.RootDirectory;
		}

		/// <summary>
		/// Gets or sets the inst set tornetec.
		/// </summary>
		/// <value>The inst set tornetec.</value>
		private IInstallationSet InstSetTornetec { get; set; }

		/// <summary>
		/// Gets or sets the moc root.
		/// </summary>
		/// <value>The moc root.</value>
		private string MocRoot { get; set; }

		/// <summary>
		/// Integrates the specified MODELCOMPARE installation set.
		/// </summary>
		public void Integrate()
		{
			// The check rebuilds refusalReasons, so the message shown on refusal belongs to this
			// attempt.
			if (!this.CanModifyTornetecClassicAccordingly())
			{
				UserMessages.MessageHandler.Instance.WriteToLogAndDisplay(this.refusalReasons, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
				return;
			}

			try
			{
				string sConfigPath;
				DirectoryInfo di;
				this.GetConfigPath(out sConfigPath, out di);

				// If Matlab\Local does not exist, nothing is written and no message is shown here.
				if (di.Exists)
				{
					// Each file is rewritten completely with MocRoot in place of the placeholder.
					// The second resource is stored as ml_2_2_config.m, the name that IsIntegrated
					// and Disintegrate look for.
					this.CreateConfigFile(Resources.mdlcomp_2_1_config, this.MocRoot, sConfigPath + "\\mdlcomp_2_1_config.m");
					this.CreateConfigFile(Resources.mlcon_2_2_config, this.MocRoot, sConfigPath + "\\ml_2_2_config.m");
				}
			}
			catch (System.Exception ex)
			{
				UserMessages.MessageHandler.Instance.WriteToLogAndDisplay(Resources.Msg_Base + System.Environment.NewLine + ex.Message, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
			}
		}

		/// <summary>
		/// Creates the configuration file.
		/// </summary>
		/// <param name="fileContent">Content of the file.</param>
		/// <param name="rootDir">The root dir.</param>
		/// <param name="configPath">The configuration path.</param>
		private void CreateConfigFile(string fileContent, string rootDir, string configPath)
		{
			// An existing file is deleted first so that AppendText starts an empty file instead of
			// extending the old content.
			FileInfo configFile = new FileInfo(configPath);
			if (configFile.Exists)
			{
				configFile.Delete();
			}

			using (var sw = configFile.AppendText())
			{
				// Every occurrence is replaced. For example, with root "C:\Moc", the text
				// "addpath('§§§\m')" becomes "addpath('C:\Moc\m')".
				sw.Write(fileContent.Replace("§§§", rootDir));
			}
		}

		/// <summary>
		/// Determines whether [is is integrated].
		/// </summary>
		/// <returns><c>true</c> if [is is integrated]; otherwise, <c>false</c>.</returns>
		public bool IsIntegrated()
		{
			bool retValue = false;

			try
			{
				string configPath;
				DirectoryInfo di;
				this.GetConfigPath(out configPath, out di);

				if (di.Exists)
				{
					FileInfo ficomp_2_1 = new FileInfo(configPath + "\\mdlcomp_2_1_config.m");
					FileInfo filup_2_2 = new FileInfo(configPath + "\\ml_2_2_config.m");
					// Integrated means both files exist; their contents are not checked. Any
					// exception reads as not integrated.
					retValue = ficomp_2_1.Exists && filup_2_2.Exists;
				}
			}
			catch
			{
			}

			return retValue;
		}

		/// <summary>
		/// Disintegrates the specified MODELCOMPARE installation set.
		/// </summary>
		public void Disintegrate()
		{
			if (!this.CanModifyTornetecClassicAccordingly())
			{
				UserMessages.MessageHandler.Instance.WriteToLogAndDisplay(this.refusalReasons, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Information, false);
				return;
			}

			try
			{
				string configPath;
				DirectoryInfo di;
				this.GetConfigPath(out configPath, out di);
				if (di.Exists)
				{
					FileInfo ficomp_2_1 = new FileInfo(configPath + "\\mdlcomp_2_1_config.m");
					FileInfo filup_2_2 = new FileInfo(configPath + "\\ml_2_2_config.m");

					// Deleting a missing file raises no error, so a partial integration is still
					// removed.
					ficomp_2_1.Delete();
					filup_2_2.Delete();
				}
			}
			catch (System.Exception ex)
			{
				UserMessages.MessageHandler.Instance.WriteToLogAndDisplay(Resources.Msg_Base + System.Environment.NewLine + ex.Message, Resources.IM_CaptionInstallationManager, MessageBoxButton.OK, MessageBoxImage.Error, true);
			}
		}

		/// <summary>
		/// Gets the configuration path.
		/// </summary>
		/// <param name="configPath">The configuration path.</param>
		/// <param name="di">The di.</param>
		private void GetConfigPath(out string configPath, out DirectoryInfo di)
		{
			// Trailing separators are trimmed to avoid a doubled backslash: "D:\Classic\" and
			// "D:\Classic" both give "D:\Classic\Matlab\Local".
			string sRootPath = this.InstSetTornetec.RootDirectory.TrimEnd(new char[] { '\\', '/' });
			configPath = sRootPath + "\\Matlab\\Local";
			di = new DirectoryInfo(configPath);
		}

		/// <summary>
		/// Determines whether this instance can modify tornetec classic accordingly.
		/// </summary>
		/// <returns><c>true</c> if this instance can modify tornetec classic accordingly; otherwise, <c>false</c>.</returns>
		public bool CanModifyTornetecClassicAccordingly()
		{
			bool retValue = true;
			StringBuilder sb = new StringBuilder();

			// The reason text always begins with the base message, even when nothing is refused.
			sb.AppendLine(Resources.Msg_Base);

			// First of all: if the DSRT classic contains the MODELCOMPARE installation set
			// then not operate at all.
			foreach (IProduct p in this.InstSetTornetec.Products)
			{
				// Do not install DSRT classic config files,
				// if the MODELCOMPARE installation set is present.
				if (p.UniqueName.ToLower() == "modelcompare")
				{
					// Product names are compared case-insensitively, and only the first match is
					// reported.
					retValue = false;
					sb.AppendLine(string.Format(Resources.Msg_ClassicContainsInstSet, "Model Compare"));
					break;
				}
			}

			try
			{
				string configPath;
				DirectoryInfo di;
				this.GetConfigPath(out configPath, out di);

				if (di.Exists)
				{
					// --------------- check first for older 1.x configuration files ----------	
					FileInfo fiCnfg1 = new FileInfo(configPath + "\\mdlcomp_config.m");
					// A leftover 1.x config file blocks changes, but checking goes on so that all
					// reasons are collected.
					if (fiCnfg1.Exists)
					{
						retValue = false;
						sb.AppendLine(string.Format(Resources.Msg_ClassicContainsConfigFile, di.FullName, "mdlcomp_config.m"));
					}

					// --------------- check firstly for 2.1 configuration files ----------
					FileInfo fiNew = new FileInfo(configPath + "\\mdlcomp_2_1_config.m");
					// CheckFile returns the passed value unless its probe fails, so once the
					// result is false it stays false.
					retValue &= this.CheckFile(retValue, sb, di, fiNew);
				}
				else
				{
					retValue = false;
					sb.AppendLine(string.Format(Resources.Msg_FolderDoesNotExist, di.FullName));
				}
			}
			catch
			{
				// Any exception during the checks refuses modification with a generic reason.
				sb.AppendLine(Resources.Msg_UnknownReason);
				retValue = false;
			}

			// This is overwritten on every check, so it reflects only the latest call.
			this.refusalReasons = sb.ToString();
			return retValue;
		}

		/// <summary>
		/// Checks the file.
		/// </summary>
		/// <param name="retValue">if set to <c>true</c> [ret value].</param>
		/// <param name="sb">The sb to append messages to.</param>
		/// <param name="di">The directory.</param>
		/// <param name="fi">The file.</param>
		/// <returns>true, if file and folder are accessible and writable.</returns>
		private bool CheckFile(bool retValue, StringBuilder sb, DirectoryInfo di, FileInfo fi)
		{
			if (fi.Exists)
			{
				try
				{
					// Opening for append leaves the content intact and only proves that the
					// existing file is writable.
					var sw = fi.AppendText();
					sw.Close();
				}
				catch
				{
					retValue = false;
					sb.AppendLine(string.Format(Resources.Msg_CannotRemoveFiles, fi.Name, di.FullName));
				}
			}
			else
			{
				try
				{
					// A temporary empty file is created and deleted again to prove that files can
					// be created in the folder.
					var sw = fi.AppendText();
					sw.Close();
					fi.Delete();
				}
				catch
				{
					retValue = false;
					sb.AppendLine(string.Format(Resources.Msg_CannotCreateFiles, fi.Name, di.FullName));
				}
			}

			return retValue;
		}
	}
}
