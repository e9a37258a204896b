/*
 * Holds one parsed license line: the raw line, the fields split out of it, and derived views such
 * as type flags, permanence and expiry. The == and != operators and Equals compare the parsed
 * fields and require both items to be valid, while GetHashCode uses the whitespace-free raw line.
 * IsOtherIdenticalButStronger and UpdateContent compare two items describing the same license and
 * decide whether one should take the other's content. Expiry is parsed from ExpirationDate with
 * en-US rules and cached in isExpired the first time IsExpired needs it.
 */
namespace torneTec.SessionManagerGUI.FileAccessor
{
    using System;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using torneTec.SessionManagerGUI.UserMessages;

    public class RuntimeLicenseItem
    {
        /// <summary>
        /// Cache for IsExpired. It stays null until first computed and is otherwise replaced only
        /// by UpdateContent, so setting ExpirationDate directly does not refresh it.
        /// </summary>
        private bool? isExpired = null;

        #region Enumerations

        /// <summary>
        /// Full and Evaluation come from the FULL and DEMO keywords; Undefined stands for any other
        /// word.
        /// </summary>
        public enum LicenseKind
        {
            Undefined,
            Full,
            Evaluation,
        }

        /// <summary>
        /// Chosen by the letter W, N or F in the license identifier; the parser rejects Undefined,
        /// so items it accepts carry one of the other three.
        /// </summary>
        public enum LicenseType
        {
            Undefined,
            Wibu,
            FlexNet,
            Free
        }
        #endregion

        #region Properties

        public bool Valid { get; set; }

        /// <summary>
        /// Holds the line without the leading '#' of an inactive entry; SaveAs adds it back.
        /// </summary>
        public string LicenseFileLine { get; set; }

        public string LicenseFileLineNoWhiteSpace
        {
            get
            {
                // Removes every whitespace character, giving the key used by RemoveDuplicates and
                // GetHashCode.
                return Regex.Replace(this.LicenseFileLine, @"\s", "");
            }
        }

        public string Name { get; set; }

        public LicenseKind Kind { get; set; }

        public string KindAsString
        {
            get
            {
                // Undefined and any unlisted value both log the raw line and return the same text.
                switch (this.Kind)
                {
                    case LicenseKind.Full:
                        return "Full";
                    case LicenseKind.Evaluation:
                        return "Evaluation";
                    case LicenseKind.Undefined:
                        MessageHandler.Instance.WriteToLog(string.Format("Unknown license kind (undefined): '{0}'", this.LicenseFileLine), true);
                        return "Unknown license type";
                    default:
                        MessageHandler.Instance.WriteToLog(string.Format("Unknown license kind (default): '{0}'", this.LicenseFileLine), true);
                        return "Unknown license type";
                }
            }
        }

        public LicenseType Type { get; set; }

        public string TypeAsString
        {
            get
            {
                switch (this.Type)
                {
                    case LicenseType.FlexNet:
                        return "FlexNet";
                    case LicenseType.Free:
                        return "Free License";                    
                    case LicenseType.Wibu:
                        return "WIBU";
                    case LicenseType.Undefined:
                        MessageHandler.Instance.WriteToLog(string.Format("Unknown license type (undefined): '{0}'", this.LicenseFileLine), true);
                        return "Unknown license type";
                    default:
                        MessageHandler.Instance.WriteToLog(string.Format("Unknown license type (default): '{0}'", this.LicenseFileLine), true);
                        return "Unknown license type";
                }
            }
        }

        /// <summary>
        /// FlexNet counts as network and Wibu as node; these flags, together with IsFreeLicense,
        /// drive the save order.
        /// </summary>
        public bool IsNetworkLicense
        {
            get
            {
                return this.Type == LicenseType.FlexNet;
            }
        }

        public bool IsNodeLicense
        {
            get
            {
                return this.Type == LicenseType.Wibu;
            }
        }

        public bool IsFreeLicense
        {
            get
            {
                return this.Type == LicenseType.Free;
            }
        }

        public string ExpirationDate { get; set; }

        /// <summary>
        /// A license without expiration date is permanent.
        /// </summary>
        public bool IsPermanent
        {
            get
            {
                // A null, empty or whitespace-only date means permanent.
                return string.IsNullOrWhiteSpace(this.ExpirationDate);
            }
        }

        public string DongleNumber { get; set; }

        public string Version { get; set; }

        public string TrimmedVersion
        {
            get
            {
                // The check ignores case, so "VS 2.1" and "vs2.1" both become "2.1"; any other
                // value is returned unchanged and untrimmed.
                if (this.Version.ToLower().StartsWith("vs"))
                {
                    return this.Version.Substring(2).Trim();                  
                }
                else
                {
                    return this.Version;
                }
                
            }
        }

        public string Info { get; set; }

        public bool IsActive { get; set; }

        #endregion

        #region Operators

        public static bool operator !=(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            return !IsIdenticalByValue(a, b);
        }

        public static bool operator ==(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            return IsIdenticalByValue(a, b);
        }

        #region auxiliary functions

        /// <summary>
        /// The casts to object keep the null checks from calling the overloaded == and recursing.
        /// Two distinct objects are equal only when both are Valid and their name, version, type,
        /// expiration date, dongle number and info match. Kind, IsActive and the raw line are not
        /// compared.
        /// </summary>
        private static bool IsIdenticalByValue(RuntimeLicenseItem a, RuntimeLicenseItem b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }

            if ((((object)a != null) && ((object)b == null)) ||
                ((object)a == null) && ((object)b != null))
            {
                return false;
            }

            if (!a.Valid || !b.Valid)
            {
                return false;
            }

            if (a.Name != b.Name)
            {
                return false;
            }

            if (a.Version != b.Version)
            {
                return false;
            }

            if (a.Type != b.Type)
            {
                return false;
            }

            if (a.ExpirationDate != b.ExpirationDate)
            {
                return false;
            }

            if (a.DongleNumber != b.DongleNumber)
            {
                return false;
            }

            if (a.Version != b.Version)
            {
                return false;
            }

            if (a.Info != b.Info)
            {
                return false;
            }

            return true;
        }
        #endregion

        /// <summary>
        /// Permanent is stronger
        /// Not expired is stronger.
        /// New is stronger than old.
        /// </summary>
        public bool IsOtherIdenticalButStronger(RuntimeLicenseItem other)
        {
            // A permanent license is never beaten, so this check comes first.
            if (this.IsPermanent)
            {
                return false;
            }

            // Uses the overloaded ==, which is true for a null other and false for any non-null
            // one.
            if (other == null)
            {
                return false;
            }

            if (!other.Valid)
            {
                return false;
            }

            if (this.Name != other.Name)
            {
                return false;
            }

            if (this.Version != other.Version)
            {
                return false;
            }

            if (this.Type != other.Type)
            {
                return false;
            }

            // The expiration dates must differ, while every other compared field must match. Info
            // and Kind are not compared here.
            if (this.ExpirationDate == other.ExpirationDate)
            {
                return false;
            }

            if (this.DongleNumber != other.DongleNumber)
            {
                return false;
            }

            if (this.Version != other.Version)
            {
                return false;
            }

            // Once the fields match, a permanent other is stronger and an expired other is not.
            // Otherwise the later parsed date wins: if this item ends before other, the result is
            // true.
            if (other.IsPermanent)
            {
                return true;
            }

            if (other.IsExpired)
            {
                return false;
            }

            var thisExpiration = this.ExpirationDateToDateTime();
            var otherExpiration = other.ExpirationDateToDateTime();

            // If either date fails to parse, each failure is logged and the result is false.
            if (thisExpiration.HasValue && otherExpiration.HasValue)
            {
                return thisExpiration < otherExpiration;
            }
            else
            {
                if (!thisExpiration.HasValue)
                {
                    MessageHandler.Instance.WriteToLog(string.Format("Stronger this: Failed parsing expiration date: '{0}', '{1}'", this.ExpirationDate, this.LicenseFileLine), true);
                }

                if (!otherExpiration.HasValue)
                {
                    MessageHandler.Instance.WriteToLog(string.Format("Stronger other: Failed parsing expiration date: '{0}', '{1}'", other.ExpirationDate, other.LicenseFileLine), true);
                }

                return false;
            }
        }

        #endregion

        #region Overrides

        public override int GetHashCode()
        {
            return LicenseFileLineNoWhiteSpace.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            // This == is the overloaded operator, which still returns true exactly when the cast
            // gave null.
            if (((obj) as RuntimeLicenseItem) == null)
                return false;

            // Checked before the value comparison so that an invalid item still equals itself.
            if (ReferenceEquals(this, obj))
                return true;

            var otherAsRlI = obj as RuntimeLicenseItem;
            return IsIdenticalByValue(this, otherAsRlI);

        }

        public DateTime? ExpirationDateAsDateTime
        {
            get
            {
                return ExpirationDateToDateTime();
            }
        }

        private DateTime? ExpirationDateToDateTime()
        {
            DateTime? result = null;
            if (!string.IsNullOrWhiteSpace(this.ExpirationDate))
            {
                DateTime expDate;
                // The en-US format reads the month before the day whatever the machine's culture
                // is, and whitespace around the value is allowed.
                IFormatProvider info = CultureInfo.GetCultureInfo("en-US").DateTimeFormat;
                if (DateTime.TryParse(this.ExpirationDate, info, DateTimeStyles.AllowWhiteSpaces, out expDate))
                {
                    result = expDate;
                }
                else
                {
                    MessageHandler.Instance.WriteToLog(string.Format("Failed parsing expiration date: '{0}', '{1}'", this.ExpirationDate, this.LicenseFileLine), true);
                }
            }

            return result;
        }

        public bool IsExpired
        {
            get
            {
                // A blank date returns false without touching the cache.
                if (string.IsNullOrWhiteSpace(this.ExpirationDate))
                {
                    return false;
                }

                if (!this.isExpired.HasValue)
                {
                    var expDate = this.ExpirationDateToDateTime();
                    if (expDate.HasValue)
                    {
                        // Compared with the local clock only once; the cached result reflects the
                        // time of the first call.
                        this.isExpired = expDate < DateTime.Now;
                    }
                    else
                    {
                        MessageHandler.Instance.WriteToLog(string.Format("Failed parsing expiration date: '{0}', '{1}'", this.ExpirationDate, this.LicenseFileLine), true);
                        // An unparseable date counts as expired; it is logged both here and inside
                        // ExpirationDateToDateTime.
                        this.isExpired = true;
                    }
                }

                return this.isExpired.Value;
            }
        }

        internal RuntimeLicenseItem UpdateContent(RuntimeLicenseItem newItem)
        {
            // Content is taken only when type, dongle number and version match and newItem is
            // Valid. Name, kind, expiration date and info may differ.
            var needUpdate = true;

            if (needUpdate && this.Type != newItem.Type)
            {
                needUpdate = false;
            }

            if (needUpdate && this.DongleNumber != newItem.DongleNumber)
            {
                needUpdate = false;
            }

            if (needUpdate && this.Version != newItem.Version)
            {
                needUpdate = false;
            }

            if (needUpdate && !newItem.Valid)
            {
                needUpdate = false;
            }

            if (needUpdate)
            {
                // IsActive, Valid and DongleNumber keep their old values; Type is copied but is
                // already equal.
                this.LicenseFileLine = newItem.LicenseFileLine;
                this.Name = newItem.Name;
                this.Kind = newItem.Kind;
                this.Type = newItem.Type;
                this.ExpirationDate = newItem.ExpirationDate;
                this.Version = newItem.Version;
                this.Info = newItem.Info;

                // Takes newItem's expiry state, computing it on newItem if needed, so this item's
                // cache matches the new date.
                this.isExpired = newItem.IsExpired;
            }

            // Returns this whether or not anything changed, so the result does not show whether an
            // update happened.
            return this;
        }
        #endregion
    }
}
