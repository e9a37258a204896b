/*
 * Checks through a native library, called by P/Invoke, whether a FlexNet license described by a
 * RuntimeLicenseViewModel can be obtained. The constructor creates a native object and keeps the
 * integer cookie that identifies it in every later call. Initialize records whether the library
 * file exists in the application's bin directory and stores the view model. IsAvailable then
 * initializes the native object once with the view model's name, version and location, asks it for
 * validity, and records error text and two error flags on failure. Dispose, or the finalizer,
 * destroys the native object.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using torneTec.SessionManagerGUI.LicenseInfoView;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.LicenseLifeAccessor
{
    public class FlexNetLifeAccessor : IDisposable
    {
        #region DLL Imports
        /// <summary>
        /// Functions are bound by export ordinal rather than by name, and the string arguments of
        /// the initialize call are marshalled as ANSI.
        /// </summary>
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#1", CharSet = CharSet.Unicode)]
        private static extern int CreateNLObject();
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#2", CharSet = CharSet.Unicode)]
        private static extern bool DestroyNLObject(int lCookie);
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#3", CharSet = CharSet.Ansi)]
        private static extern bool InitializeNLObject(int lCookie, string sName, string sVersion, int iUnused, string sLocation, int iUnused2);
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#6", CharSet = CharSet.Unicode)]
        private static extern int NLObjectProbablyValid(int lCookie);
        [DllImport("CmnDSNLBackendx86.dll", EntryPoint = "#8", CharSet = CharSet.Unicode)]
        private static extern IntPtr NLObjectLastError(int lCookie);
        #endregion
        /// <summary>
        /// Set only by Initialize. While it is false, IsAvailable returns null without calling the
        /// native library.
        /// </summary>
        private bool flexNetAvailable = false;
        /// <summary>
        /// Holds the cookie returned by CreateNLObject. A value of 0 means there is no native
        /// object, which also makes Dispose skip the destroy call.
        /// </summary>
        private int lCookie = 0;
        private bool disposed = false;
        /// <summary>
        /// Set only once IsAvailable has initialized the native object. From then on, Initialize
        /// returns false and keeps the view model it stored earlier.
        /// </summary>
        private bool initialized = false;

        private RuntimeLicenseViewModel runtimeLicense = null;

        public FlexNetLifeAccessor()
        {
            this.IsErrorCannotConnectLicenseServer = false;
            this.IsErrorLicenseServerDown = false;
            this.Error = "";
            try
            {
                // If the library cannot be loaded here, the exception is logged and lCookie stays
                // 0.
                lCookie = CreateNLObject();
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("FlexNetLifeAccessor: CreateNLObject failed.", ex, true);
                flexNetAvailable = false;
            }
        }

        ~FlexNetLifeAccessor()
        {
            // Do not re-create Dispose clean-up code here.
            // Calling Dispose(false) is optimal in terms of
            // readability and maintainability.
            Dispose(false);
        }

        public bool Initialize(RuntimeLicenseViewModel runtimeLicense)
        {
            if (!initialized)
            {
                try
                {
                    // A missing library file leaves flexNetAvailable false, so IsAvailable returns
                    // null.
                    String dllPath = ApplicationState.Instance.AppDirBin;
                    dllPath = Path.Combine(dllPath, "CmnDSNLBackendx86.dll");
                    this.flexNetAvailable = File.Exists(dllPath);
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("Initializing the FlexNetLifeAccessor failed.", ex, true);
                    this.flexNetAvailable = false;
                }
                this.runtimeLicense = runtimeLicense;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when the native check reports 0, and null in every other case, so no path
        /// returns false. Initialize must run first, because Name, Version and Location read the
        /// stored view model.
        /// </summary>
        public bool? IsAvailable()
        {
            return IsAvailable(this.Name, this.Version, this.Location);
        }

        private bool? IsAvailable(string name, string version, string location)
        {
            if (flexNetAvailable == true)
            {
                try
                {
                    this.Error = "";
                    if (!initialized)
                    {
                        // Native initialization happens only on the first call. Later calls keep
                        // the name, version and location given at that first call.
                        InitializeNLObject(lCookie, name, version, 0, location, 0);
                        initialized = true;
                    }

                    int iError = NLObjectProbablyValid(lCookie);

                    if (iError != 0)
                    {
                        // Any nonzero code reads the native last-error text as an ANSI string.
                        // Codes -15 and -96 also set their flags, which stay set for the life of
                        // the instance because only the constructor clears them.
                        this.Error = Marshal.PtrToStringAnsi(NLObjectLastError(lCookie));
                        
                        if (iError == -15) 
                        {
                            this.IsErrorCannotConnectLicenseServer = true;
                        }
                        else if (iError == -96) 
                        {
                            this.IsErrorLicenseServerDown = true;
                        }
                        
                        MessageHandler.Instance.WriteToLog(String.Format("FlexNetLifeAccessor: IsAvailable failed. {0}", this.Error), true);
                        return null;
                    }
                    else
                    {
                        // license is ok
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    MessageHandler.Instance.WriteExceptionToLog("FlexNetLifeAccessor: IsAvailable failed.", ex, true);
                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }

        // Protected implementation of Dispose pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Explicit disposal and the finalizer both come through here. Zeroing lCookie after
            // the destroy call keeps a second pass from destroying the same native object again.
            disposed = true;

            if (lCookie != 0)
            {
                bool result = DestroyNLObject(lCookie);
                lCookie = 0;
            }
        }

        public String Name
        {
            get
            {
                return runtimeLicense.LicenseName;
            }
        }
        public String Version
        {
            get
            {
                return runtimeLicense.Version;
            }
        }
        public String Location
        {
            get
            {
                return runtimeLicense.Location;
            }
        }

        public String Error { get; private set; }

        public bool IsErrorLicenseServerDown { get; private set; }

        public bool IsErrorCannotConnectLicenseServer { get; private set; }
    }
}
