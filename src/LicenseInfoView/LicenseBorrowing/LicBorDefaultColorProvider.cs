/*
 * Turns the hex color strings stored in the resources into WPF Color values for the
 * license-borrowing display, warning, expired, modified and not-editable states. It also supplies
 * a fixed grid cell background copied from System.Drawing's WhiteSmoke. Every resource-backed
 * getter goes through HexValueToColor, so an unparsable resource value never throws to the caller;
 * it yields the logged fallback color instead.
 */
using System;
using System.Globalization;
using System.Windows.Media;
using torneTec.SessionManagerGUI.Properties;
using torneTec.SessionManagerGUI.UserMessages;

using DC = System.Drawing;
//class for providing fallback colors to avoid UI malfunction in case of music fails reading color value
namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing
{
    class LicBorDefaultColorProvider
    {
        internal static Color GetDefaultDisplayColor()
        {
            return HexValueToColor(Resources.LicBorrowingGUIDisplayColor);
        }

        internal static Color GetDefaultWarningColor()
        {
            return HexValueToColor(Resources.LicBorrowingGUIWarningColor);
        }

        internal static Color GetDefaultExpiredColor()
        {
            return HexValueToColor(Resources.LicBorrowingGUIExpiredColor);
        }

        internal static Color GetDefaultModifiedColor()
        {
            return HexValueToColor(Resources.LicBorrowingGUIModifiedColor);
        }
        internal static Color GetDefaultBorrowableLicNotEditable()
        {
            return HexValueToColor(Resources.BorrowableLicNotEditableColor);
        }
        internal static Color GetDefaultStandardGridCellBackground()
        {
            DC.Color wsmoke = DC.Color.WhiteSmoke;
            // System.Drawing.Color and the WPF Color are different types, so the four channels are
            // copied one by one.
            Color retVal = new Color() { A = wsmoke.A, R = wsmoke.R, G = wsmoke.G, B = wsmoke.B };
            return retVal;
        }


        /// <summary>
        /// Expects '#' followed by eight hex digits in AARRGGBB order, e.g. "#FF102030" gives
        /// A=0xFF, R=0x10, G=0x20, B=0x30. Text before the first '#' and characters after the
        /// eighth digit are ignored. A null string, a missing '#' or fewer than eight digits throws
        /// inside the try and lands in the fallback.
        /// </summary>
        private static Color HexValueToColor(string hexString)
        {
            Color retVal;
            retVal = new Color();
            try
            {

                string[] splitted = hexString.Split('#');
                string hexValString = splitted[1];

                retVal.A = byte.Parse(hexValString.Substring(0, 2),
                        NumberStyles.HexNumber);
                retVal.R = byte.Parse(hexValString.Substring(2, 2),
                        NumberStyles.HexNumber);
                retVal.G = byte.Parse(hexValString.Substring(4, 2),
                        NumberStyles.HexNumber);
                retVal.B = byte.Parse(hexValString.Substring(6, 2),
                        NumberStyles.HexNumber);
            }
            catch
            {
                // using factory fallback
                MessageHandler.Instance.WriteToLog("Using factory fallback: color black; failed parsing: " + hexString, true);
                // Alpha 0x01 out of 255 makes this fallback black almost fully transparent.
                retVal.A = 0x01;
                retVal.R = 0x00;
                retVal.G = 0x00;
                retVal.B = 0x00;
            }
            return retVal;
        }
    }
}
