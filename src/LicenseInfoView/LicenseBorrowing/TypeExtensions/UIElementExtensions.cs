/*
 * Refresh blocks until an empty delegate has run on the element's dispatcher at Render priority.
 * Queued work of that or higher priority is processed first, so pending UI updates can show during
 * long work on the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace torneTec.SessionManagerGUI.LicenseInfoView.LicenseBorrowing.TypeExtensions
{
    static class UIElementExtensions
    {
        internal static void Refresh(this UIElement uiElement)
        {
            uiElement.Dispatcher.Invoke(DispatcherPriority.Render, Dummy);
        }
        
        private static Action Dummy = delegate { };
    }
}
