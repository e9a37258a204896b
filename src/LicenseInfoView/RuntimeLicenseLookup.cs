namespace torneTec.SessionManagerGUI.LicenseInfoView
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Looks up the runtime licenses of one license file by name and version, and by all their identifying values.
    /// </summary>
    internal class RuntimeLicenseLookup
    {
        #region Instance Fields

        /// <summary>
        /// Case-insensitive, so "Foo"/"1.0" and "FOO"/"1.0" count as one name-and-version entry.
        /// </summary>
        private readonly HashSet<string> byNameAndVersion = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Rows that agree in all five values, ignoring case and outer blanks, share one key, and
        /// the last one added is kept.
        /// </summary>
        private readonly Dictionary<string, RuntimeLicenseViewModel> byAll = new Dictionary<string, RuntimeLicenseViewModel>(StringComparer.OrdinalIgnoreCase);

        #endregion

        #region Methods

        /// <summary>
        /// Takes the licenses of a license file.
        /// </summary>
        /// <param name="containedByFile">The licenses of the file.</param>
        internal void Fill(List<RuntimeLicenseViewModel> containedByFile)
        {
            foreach (RuntimeLicenseViewModel vm in containedByFile)
            {
                this.Add(vm.License.Name, vm.License.Version, vm.License.DongleNumber, vm.License.TypeAsString, vm.License.ExpirationDate, vm);
            }
        }

        /// <summary>
        /// Tells whether a license of the name and version exists.
        /// </summary>
        internal bool Exists(string name, string version)
        {
            return this.byNameAndVersion.Contains(Key(name, version));
        }

        /// <summary>
        /// Tells whether a license with all these values exists.
        /// </summary>
        internal bool Exists(string name, string version, string dongleNumber, string typeAsString, string expirationDate)
        {
            return this.byAll.ContainsKey(Key(name, version, dongleNumber, typeAsString, expirationDate));
        }

        /// <summary>
        /// Adds a license.
        /// </summary>
        internal void Add(string name, string version, string dongleNumber, string typeAsString, string expirationDate, RuntimeLicenseViewModel runtimeLicenseInfo)
        {
            // Adding a name and version that is already present leaves the set unchanged.
            this.byNameAndVersion.Add(Key(name, version));
            // The indexer replaces an earlier row with the same key instead of throwing.
            this.byAll[Key(name, version, dongleNumber, typeAsString, expirationDate)] = runtimeLicenseInfo;
        }

        private static string Key(params string[] values)
        {
            return string.Join("\u001f", Array.ConvertAll(values, v => (v ?? string.Empty).Trim()));
        }

        #endregion
    }
}
