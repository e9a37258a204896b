/*
 * Builds a fixed list of help entries for a help tab and runs the action attached to the entry a
 * user picks. Each HelpItem holds display text, an image path, an action keyword and its argument.
 * HelpItem.Execute branches on the keyword: "pdf" opens a local document, "web" hands the argument
 * to the shell, and anything else is only logged. HelpViewModel creates an empty collection in its
 * constructor and fills it in Initialize, which appends without clearing, so a second call would
 * add every entry again. Execute just forwards to the item.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Properties;
using System.Diagnostics;
using Microsoft.Win32;

namespace torneTec.SessionManagerGUI.HelpVM {
  /// <summary>
  /// Represents a help item.
  /// </summary>
  public class HelpItem {
    /// <summary>
    /// Help item title.
    /// </summary>
    public string Title { get; set; }
    /// <summary>
    /// Help item description.
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Returns true only when the chain .PDF → ProgID → Shell\Open\Command resolves: the default
    /// value of the .PDF key names a ProgID, and that ProgID must have an open-command subkey. A
    /// missing key, a blank default value or any registry exception yields false; the exception is
    /// logged first.
    /// </summary>
    private bool IsApplicationToOpenPdfFileRegistered() {
      try {
        using (RegistryKey extKey = Registry.ClassesRoot.OpenSubKey(".PDF")) {
          if(extKey != null) {
            string pdfkey = extKey.GetValue(null) as string;
            if(!string.IsNullOrWhiteSpace(pdfkey)) {
              using(RegistryKey defaultKey = Registry.ClassesRoot.OpenSubKey(pdfkey)) {
                if(defaultKey != null) {
                  using(RegistryKey cmdKey = defaultKey.OpenSubKey(
                    @"Shell\Open\Command")) {
                    if(cmdKey != null) {
                      return true;
                    }
                  }
                }
              }
            }
          }
        }
      }
      catch(System.Exception ex) {
        MessageHandler.Instance.WriteExceptionToLog(
          "Failed to read registry for default open command for '.pdf' files.",
          ex, true);
      }

      return false;
    }


    internal void Execute() {
      // The keyword comparison is case-sensitive, so "PDF" or "Web" fall to the default branch.
      switch(Action) {
        case "pdf":
          // The document is opened in both branches. When no handler is registered, the user is
          // also shown the missing-PDF-app message, and that message is logged.
          if(IsApplicationToOpenPdfFileRegistered()) {
            OpenDocument(ActionArgument);
          } else {
            OpenDocument(ActionArgument);
            MessageHandler.Instance.WriteToLogAndDisplay(
              Resources.HelpView_MissingPdfApp, 
              Resources.IM_CaptionInstallationManager,
              MessageBoxButton.OK, MessageBoxImage.Asterisk, false);
          }
          break;

        case "web":
          OpenWeb(ActionArgument);
          break;

        default:
          // An unknown action leaves the user with no visible feedback; only the log records it.
          MessageHandler.Instance.WriteToLog("Unknown action type.", true);
          break;
      }
    }


    private void OpenDocument(string relPath) {
      try {
        // check if file is already opened
        Process[] processes = Process.GetProcessesByName(relPath);
        // Only the count of matching processes is used, so each Process object is disposed at once
        // to release its handle.
        System.Array.ForEach(processes, x => x.Dispose());
        // The file is launched only when no process carries the given name. Any match skips the
        // launch silently.
        if (processes.Length == 0) {
          using (Process p = new Process()) {
            p.StartInfo.FileName = relPath;
            // Shell execution lets Windows pick the program associated with the file's extension.
            // The path is not run as an executable.
            p.StartInfo.UseShellExecute = true;
            bool success = p.Start();
            // A false return is only logged, not shown to the user. Exceptions such as a missing
            // file go to the catch below instead.
            if (!success)
              MessageHandler.Instance.WriteToLog(
                string.Format("Open shell for '{0}' failed.", relPath), false);
          }
        }
      }
      catch (System.Exception ex) {
        MessageHandler.Instance.WriteExceptionToLog(
            string.Format("Launching '{0}' failed. " +
            "Possibly the file does not exist at the specified location.", relPath), 
            ex, true);
      }
    }


    private void OpenWeb(string uri) {
      try {
        // A null or empty argument does nothing and writes no log entry.
        if(!string.IsNullOrEmpty(uri)) {
          // Shell execution opens a URL in the default browser. It also opens a file path with its
          // associated program, which is how the .chm entry below is opened despite its "web"
          // keyword.
          Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true });
        }
      }
      catch(System.Exception ex) {
        MessageHandler.Instance.WriteExceptionToLog(
          string.Format("Launching '{0}' failed. ", uri), ex, true);
      }
    }


    /// <summary>
    /// Help item image source.
    /// </summary>
    public string Image { get; set; }
    /// <summary>
    /// Help item action parameter.
    /// </summary>
    public string ActionArgument { get; set; }
    /// <summary>
    /// Help item action.
    /// </summary>
    public string Action { get; set; }
  }

  /// <summary>
  /// Represents the help tab's view model.
  /// </summary>
  public class HelpViewModel {
    /// <summary>
    /// Constructor of <see cref="HelpViewModel"/>.
    /// </summary>
    public HelpViewModel() {
      // ObservableCollection raises change notifications as items are added. A view bound before
      // Initialize runs therefore still receives the entries.
      HelpItems = new ObservableCollection<HelpItem>();
    }

    /// <summary>
    /// Initializes the view model.
    /// </summary>
    /// <returns>True, if initialization was successful, false otherwise.</returns>
    internal bool Initialize() {
      // No failure path exists here, so Initialize reports success whenever AssembleHelpItems
      // returns without throwing.
      AssembleHelpItems();
      return true;
    }

    /// <summary>
    /// Assembles help items.
    /// </summary>
    private void AssembleHelpItems() {
      // The three PDF entries combine ApplicationState.Instance.AppDirLicUtil with a file name, so
      // they depend on that directory being set before Initialize. Path.Combine does not check
      // that the file exists; a missing file surfaces only when the item is executed.
      HelpItem hi = new HelpItem() {
        Title = "Managing torneTec Software Installations",
        Description = "Provides basic information and detailed instructions on handling "
        + "torneTec software already installed on your host PC.",
        Image = @"/Resources/pdf.png",
        Action = "pdf",
        ActionArgument = Path.Combine(
          ApplicationState.Instance.AppDirLicUtil, "InstallManager.pdf")
      };
      HelpItems.Add(hi);

      hi = new HelpItem() {
        Title = "Managing torneTec Licenses",
        Description = "Describes how to handle the license information provided by torneTec, "
        + "and gives you basic information and detailed instructions on specific use scenarios.",
        Image = @"/Resources/pdf.png",
        Action = "pdf",
        ActionArgument = Path.Combine(
          ApplicationState.Instance.AppDirLicUtil, "LicenseManager.pdf")
      };
      HelpItems.Add(hi);

      hi = new HelpItem() {
        Title = "Contacting Support",
        Description = "Describes how to collect information about your torneTec environment and the "
        + "problems you may have, and how to use the torneTec Installation Manager to send the "
        + "information to the torneTec Support team.",
        Image = @"/Resources/pdf.png",
        Action = "pdf",
        ActionArgument = Path.Combine(
          ApplicationState.Instance.AppDirLicUtil, "ContactingSupport.pdf")
      };
      HelpItems.Add(hi);


      // This entry points at a local file under AppDirBin but uses the "web" action. It therefore
      // goes through OpenWeb's plain shell launch, skipping the PDF registry check and the
      // running-process check.
      hi = new HelpItem() {
        Title = "torneTec Installation Manager API",
        Description = "Provides information on the API to access the functionality "
        + "of the torneTec Installation Manager.",
        Image = @"/Resources/help.png",
        Action = "web",
        ActionArgument = Path.Combine(
          ApplicationState.Instance.AppDirBin, "InstallationManagerAPIReference.chm")
      };
      HelpItems.Add(hi);

      hi = new HelpItem() {
        Title = "torneTec Installation Manager",
        Description = "Provides general information on the torneTec Installation Manager.",
        Image = @"/Resources/globe.png",
        Action = "web",
        ActionArgument = @"http://www.vendor-site.example/go/imonline"
      };
      HelpItems.Add(hi);

      hi = new HelpItem() {
        Title = "torneTec Installation Manager Updates",
        Description = "Download the latest version of the torneTec Installation Manager. "
        + "Updated Installation Manager versions provide new features, "
        + "and are also patches for Installation Manager versions from older torneTec Releases.",
        Image = @"/Resources/globe.png",
        Action = "web",
        ActionArgument = @"http://www.vendor-site.example/go/imupdate"
      };
      HelpItems.Add(hi);

      hi = new HelpItem() {
        Title = "Patches",
        Description = "Here you will find the current patches for all torneTec products. We recommend "
        + "that you always install the latest patch. To install a patch, the related "
        + "software must be correctly installed on your computer.",
        Image = @"/Resources/globe.png",
        Action = "web",
        ActionArgument = @"http://www.vendor-site.example/go/patches"
      };
      HelpItems.Add(hi);
    }


    /// <summary>
    /// Property that gets or sets the help items.
    /// </summary>
    public ObservableCollection<HelpItem> HelpItems {
      get;
      // The private setter keeps callers from replacing the collection; they can still add or
      // remove items.
      private set;
    }


    internal void Execute(HelpItem helpItem) {
      // Throws NullReferenceException if helpItem is null; there is no guard here.
      helpItem.Execute();
    }


    internal void Open(string path) {
      // Passes an empty argument string, so the path is started with no command-line arguments.
      SystemService.StartExternalProcess(path, string.Empty);
    }
  }
}
