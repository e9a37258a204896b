/*
 * Formats the date part of a DateTime as text in two styles: one with a lower-case month
 * abbreviation, and one numeric day.month.year style. Both are extension methods.
 */
using System;
using System.Linq;
using System.Text;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.TypeExtensions
{
    static class DateTimeExtensions
    {
        /// <summary>
        /// Entry 0 is a placeholder so that DateTime.Month, which runs from 1 to 12, indexes the
        /// matching abbreviation directly.
        /// </summary>
        static string[] monthName = { "dummy", "jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec" };

        /// <summary>
        /// Day and year are not padded, e.g. day 7 of month 2 in year 2025 gives "7-feb-2025".
        /// </summary>
        internal static string ShortDate2FlexFormatString(this DateTime raw)
        {
            StringBuilder retVal = new StringBuilder("");
            string day = raw.Day.ToString();
            string month = monthName[raw.Month];
            string year = raw.Year.ToString();

            retVal.Append(day + "-");
            retVal.Append(monthName[raw.Month] + "-");
            retVal.Append(raw.Year.ToString());

            return retVal.ToString();
        }


        internal static string ShortDate2GermanDateFormatString(this DateTime raw)
        {
            StringBuilder retVal = new StringBuilder("");
            string day = raw.Day.ToString();
            string month = monthName[raw.Month];
            string year = raw.Year.ToString();

            if (day.Length == 1)
            {
                retVal.Append("0" + day + ".");
            }
            else
            {
                retVal.Append(day + ".");
            }

            // month first held the abbreviation; it is overwritten with the number so that it can
            // be zero-padded, e.g. 3 becomes "03.".
            month = raw.Month.ToString();

            if (month.Length == 1)
            {
                retVal.Append("0" + month + ".");
            }
            else
            {
                retVal.Append(month + ".");
            }
            retVal.Append(raw.Year.ToString());

            return retVal.ToString();
        }
    }
}
