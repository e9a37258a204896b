/*
 * Validates the license-borrowing settings: notification period, server port and server address.
 * Each check returns whether the input passes and sets message. For the period and port checks,
 * message starts as the failure text and is replaced only when the input passes. The server
 * address check works the other way round: it starts valid and switches to the failure text.
 */
using System;
using System.Net;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.Validator
{
    class LicBorValidator
    {
        public static bool IsNotificationPeriodValid(string notificationPeriod, out string message)
        {
            message = "The notification period is invalid. It must be an integer value greater or equal zero.";
            bool retVal = false;
            // Null, empty or whitespace input fails. Int32.TryParse with default settings accepts
            // surrounding whitespace and a sign, so " 7" passes, "-1" parses but fails the range
            // check, and "1.5" does not parse.
            if (!String.IsNullOrWhiteSpace(notificationPeriod))
            {
                int period;
                if(Int32.TryParse(notificationPeriod, out period))
                {
                    if (period >= 0)
                    {
                        retVal = true;
                        message = "The notification period is valid.";
                    }
                }
            }
            return retVal;
        }

        public static bool IsServerPortValid(string port, out string message)
        {
            message = "The port number is invalid. It must be between 1 and 64000.";
            bool retVal = false;
            if (!String.IsNullOrWhiteSpace(port))
            {
                int portNr;
                if (Int32.TryParse(port, out portNr))
                {
                    // Accepts 1 through 64000, so "0" and "64001" both fail.
                    if (portNr > 0 && portNr <= 64000)
                    {
                        retVal = true;
                        message = "The port number is valid.";
                    }
                }
            }
            return retVal;
        }

        public static bool IsServerIpValid(string server, out string message)
        {
            message = "The IP does not resolve to address 0.0.0.0. Different is not verified.";
            // Starts valid, so a null, empty or whitespace server passes with the note message.
            bool retVal = true;

            if(!String.IsNullOrWhiteSpace(server))
            {
                try
                {
                    // A host name is resolved through DNS, which can block; an IP literal is
                    // returned without a lookup. A name that does not resolve throws and is
                    // treated as invalid.
                    IPAddress[] addresslist = Dns.GetHostAddresses(server);
                    IPAddress forbiddenIP;
                    byte[] bytes = new byte[] { 0x00, 0x00, 0x00, 0x00 };
                    forbiddenIP = new IPAddress(bytes);
                    foreach (var a in addresslist)
                    {
                        if(a.Equals(forbiddenIP))
                        {
                            retVal = false;
                            break;
                        }
                    }
                }
                catch (Exception)
                {
                    retVal = false;
                }
                if (retVal == false)
                {
                    message = "The IP address 0.0.0.0 is invalid. Enter a different IP address/host name.";
                }
            }
            return retVal;
        }
        
    }
}
