using System.Windows.Controls;
using torneTec.SupportManager.Interfaces;
using System.Windows;

namespace torneTec.SessionManagerGUI.SupportWizardGUI {
    class SupportInformationStyleSelector : StyleSelector {

        /// <summary>
        /// Gets or sets the group style.
        /// </summary>
        /// <value>The group style.</value>
        internal Style GroupStyle { get; set; }

        /// <summary>
        /// Gets or sets the category style.
        /// </summary>
        /// <value>The category style.</value>
        internal Style CategoryStyle { get; set; }

        /// <summary>
        /// Gets or sets the information style.
        /// </summary>
        /// <value>The information style.</value>
        internal Style InformationStyle { get; set; }

        /// <summary>
        /// When overridden in a derived class, returns a <see cref="T:System.Windows.Style"/> based on custom logic.
        /// </summary>
        /// <param name="item">The content.</param>
        /// <param name="container">The element to which the style will be applied.</param>
        /// <returns>
        /// Returns an application-specific style to apply; otherwise, null.
        /// </returns>
        public override Style SelectStyle(object item, DependencyObject container) {
            // Any other item, including null, falls back to InformationStyle.
            Style selectedStyle = InformationStyle;
            // Group is tested before category, so an item implementing both interfaces gets
            // GroupStyle.
            if(item is ISupportInformationGroup) {
                selectedStyle = GroupStyle;
            } else if(item is ISupportInformationCategory) {
                selectedStyle = CategoryStyle;
            }
            // Returns null when the chosen style property was never set.
            return selectedStyle;
        }
    }
}
