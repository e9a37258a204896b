/*
 * Builds a Simple MAPI message from the recipients, subject and body and passes it to MAPISendMail
 * with the dialog flag. The user's mail program therefore shows the message for the user to edit
 * and send, rather than sending it directly. Recipients are marshalled into one unmanaged block
 * that is released after the call. A failure is logged and shown instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using torneTec.SessionManagerGUI.UserMessages;

namespace torneTec.SessionManagerGUI.Mail
{
    /// <summary>
    /// A mail message that opens in the user's mail program (Simple MAPI) for the user to send.
    /// </summary>
    public class MapiMailMessage
    {
        /// <summary>
        /// MAPI_DIALOG shows the compose window and MAPI_LOGON_UI allows a logon prompt. A
        /// recipient class of 1 makes each recipient a To recipient.
        /// </summary>
        private const int MapiDialog = 0x8;
        private const int MapiLogonUI = 0x1;
        private const int MapiTo = 1;

        public MapiMailMessage()
        {
            this.Recipients = new List<string>();
        }

        /// <summary>
        /// Gets the mail addresses of the recipients.
        /// </summary>
        public List<string> Recipients { get; private set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        /// <summary>
        /// Opens the mail program with the message filled in; a failure is logged and shown.
        /// </summary>
        public void ShowDialog()
        {
            int size = Marshal.SizeOf(typeof(MapiRecipDesc));
            // At least one element is allocated so the block is valid even with no recipients. In
            // that case recips is passed as null. For example, 3 recipients take 3 * size bytes.
            IntPtr recipients = Marshal.AllocHGlobal(size * Math.Max(1, this.Recipients.Count));
            try
            {
                for (int i = 0; i < this.Recipients.Count; i++)
                {
                    MapiRecipDesc recipient = new MapiRecipDesc() { recipClass = MapiTo, name = this.Recipients[i], address = "SMTP:" + this.Recipients[i] };
                    // Each struct goes to offset i * size. The last argument is false because the
                    // freshly allocated block holds no earlier structures whose strings would need
                    // freeing.
                    Marshal.StructureToPtr(recipient, recipients + (i * size), false);
                }

                MapiMessage message = new MapiMessage()
                {
                    subject = this.Subject,
                    noteText = this.Body,
                    recipCount = this.Recipients.Count,
                    recips = this.Recipients.Count > 0 ? recipients : IntPtr.Zero
                };

                int error = MAPISendMail(IntPtr.Zero, IntPtr.Zero, message, MapiDialog | MapiLogonUI, 0);
                // 0 is success and 1 is the user cancelling the dialog, so only larger codes are
                // treated as failures.
                if (error > 1)
                {
                    throw new InvalidOperationException("The mail program could not be opened (MAPI error " + error + ").");
                }
            }
            catch (Exception ex)
            {
                MessageHandler.Instance.WriteExceptionToLog("Method torneTec.SessionManagerGUI.Mail.MapiMailMessage.ShowDialog failed.", ex, true);
                MessageHandler.Instance.WriteToLogAndDisplay(
                    ex.Message,
                    Properties.Resources.IM_CaptionInstallationManager,
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                for (int i = 0; i < this.Recipients.Count; i++)
                {
                    // Frees the ANSI strings that StructureToPtr allocated for name and address,
                    // before the block itself is released.
                    Marshal.DestroyStructure(recipients + (i * size), typeof(MapiRecipDesc));
                }

                Marshal.FreeHGlobal(recipients);
            }
        }

        [DllImport("MAPI32.DLL", CharSet = CharSet.Ansi)]
        private static extern int MAPISendMail(IntPtr session, IntPtr hwnd, MapiMessage message, int flags, int reserved);

        /// <summary>
        /// A class rather than a struct, so the P/Invoke passes it as the pointer that MAPISendMail
        /// expects for its message.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private class MapiMessage
        {
            public int reserved;
            public string subject;
            public string noteText;
            public string messageType;
            public string dateReceived;
            public string conversationID;
            public int flags;
            public IntPtr originator;
            public int recipCount;
            public IntPtr recips;
            public int fileCount;
            public IntPtr files;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct MapiRecipDesc
        {
            public int reserved;
            public int recipClass;
            public string name;
            public string address;
            public int eIDSize;
            public IntPtr entryID;
        }
    }
}
