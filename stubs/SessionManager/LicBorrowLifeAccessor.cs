// Stand-in for the FlexNet licence borrowing client (torneTec.SessionManagerGUI.LicBServerAccessor.LicBorrowLifeAccessor)
// and the FlexNet licence server behind it, which can't be had here. As a licence server stand-in it always refuses:
// every call that would reach the server fails with the cannot-connect error (-15); it holds no borrowed licences.
using System;
using System.Collections.Generic;

namespace torneTec.SessionManagerGUI.LicBServerAccessor
{
    public class LicBorrowLifeAccessor : IDisposable
    {
        /// <summary>
        /// FlexNet's "cannot connect to license server system".
        /// </summary>
        public const int CannotConnectErrorCode = -15;

        private const string CannotConnectText = "Cannot connect to license server system. The license server manager (lmgrd) has not been started yet, the wrong port@host or license file is being used, or the port or hostname in the license file has been changed. (FlexNet error -15)";

        public string Error { get; private set; } = string.Empty;

        public int LastErrorCode { get; private set; }

        public bool IsErrorLicenseServerDown
        {
            get { return false; }
        }

        public bool IsErrorCannotConnectLicenseServer
        {
            get { return this.LastErrorCode == CannotConnectErrorCode; }
        }

        /// <summary>
        /// Starts the client; that needs no server.
        /// </summary>
        public bool Initialize()
        {
            return true;
        }

        public LicenseConfig GetLicenseInfo(string licenseName, string licenseVersion, string licenseFile)
        {
            this.Refuse();
            return new LicenseConfig(licenseName, licenseVersion, 0, this.Error, this.LastErrorCode);
        }

        public bool? BorrowLicenseObject(string licenseName, string licenseVersion, string licenseFile, string expirationDate)
        {
            this.Refuse();
            return false;
        }

        public int ReturnBorrowedLicense(string licenseName, string licenseVersion, string licenseFile)
        {
            this.Refuse();
            return this.LastErrorCode;
        }

        public bool? IsAvailable(string licenseName, string licenseVersion, string licenseFile)
        {
            this.Refuse();
            return false;
        }

        public List<UserConfig> GetOverallUsageUsingLmstat(string licenseFile)
        {
            this.Refuse();
            throw new InvalidOperationException(this.Error);
        }

        /// <summary>
        /// The licences borrowed to this machine: none was ever granted.
        /// </summary>
        public List<BorrowInfo> GetLocalBorrowingState()
        {
            return new List<BorrowInfo>();
        }

        public void Dispose()
        {
        }

        private void Refuse()
        {
            this.LastErrorCode = CannotConnectErrorCode;
            this.Error = CannotConnectText;
        }

        public class LicenseConfig
        {
            internal LicenseConfig(string name, string version, int count, string flexError, int errorCode)
            {
                this.Name = name;
                this.Version = version;
                this.Count = count;
                this.FlexError = flexError;
                this.ErrorCode = errorCode;
            }

            public string Name { get; private set; }

            public string Version { get; private set; }

            public int Count { get; private set; }

            public string FlexError { get; private set; }

            public int ErrorCode { get; private set; }
        }

        public class BorrowInfo
        {
            public string LicenseName { get; internal set; }

            public DateTime StartDate { get; internal set; }

            public DateTime EndDate { get; internal set; }
        }

        public class UserConfig
        {
            public string UserName { get; internal set; }

            public string Host { get; internal set; }

            public string LicenseName { get; internal set; }

            public DateTime StartDate { get; internal set; }

            public DateTime EndDate { get; internal set; }

            public string FlexError { get; internal set; }
        }
    }
}
