using System.Windows;
using System.Windows.Controls;
using torneTec.SupportManager.Interfaces;

namespace torneTec.SessionManagerGUI.SupportWizardGUI {
    /// <summary>
    /// Picks the tree item template by the interface the item implements. The first matching check
    /// wins.
    /// </summary>
    class SupportInformationDataTemplateSelector : DataTemplateSelector {

        /// <summary>
        /// Gets or sets the general information template.
        /// </summary>
        /// <value>The general information template.</value>
        internal DataTemplate GeneralInformationTemplate { get; set; }

        /// <summary>
        /// Gets or sets the installation set template.
        /// </summary>
        /// <value>The installation set template.</value>
        internal DataTemplate InstallationSetTemplate { get; set; }

        internal DataTemplate CategoryTemplate { get; set; }

        /// <summary>
        /// Gets or sets the information template.
        /// </summary>
        /// <value>The information template.</value>
        internal DataTemplate InformationTemplate { get; set; }

        /// <summary>
        /// When overridden in a derived class, returns a <see cref="T:System.Windows.DataTemplate"/> based on custom logic.
        /// </summary>
        /// <param name="item">The data object for which to select the template.</param>
        /// <param name="container">The data-bound object.</param>
        /// <returns>
        /// Returns a <see cref="T:System.Windows.DataTemplate"/> or null. The default value is null.
        /// </returns>
        public override DataTemplate SelectTemplate(object item, DependencyObject container) {
            // This is the fallback for null items and for items matching none of the interfaces.
            DataTemplate selectedTemplate = InformationTemplate;
            // Wrappers keep the information template. Because this check comes first, an item that
            // is also a category or group still gets the information template.
            if (item is ISupportInformationWrapper) {

            } else if (item is ISupportInformationCategory) {
                selectedTemplate = CategoryTemplate;
            } else if (item is IInstallationSetSupportInformation) {
                selectedTemplate = InstallationSetTemplate;
            } else if (item is IGeneralSupportInformation) {
                selectedTemplate = GeneralInformationTemplate;
            }

            return selectedTemplate;
        }
    }
}
