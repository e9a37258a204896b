/*
 * About and help page that shows application metadata and a list of help items. Most text
 * properties try an attribute of the executing assembly first. If that gives nothing, they fall
 * back to an element or attribute of the aboutProvider resource's XML document, selected by XPath.
 * The version properties use assembly metadata with the same XML fallback. Clicks and hyperlink
 * navigations are forwarded to the shared help view model taken from ApplicationState.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using torneTec.SessionManagerGUI.HelpVM;
using System.Xml;
using System.Windows.Data;
using torneTec.SessionManagerGUI.UserMessages;
using torneTec.SessionManagerGUI.Properties;

namespace torneTec.SessionManagerGUI.HelpGUI
{
    /// <summary>
    /// Interaction logic for HelpView.xaml
    /// </summary>
    public partial class HelpView : UserControl, IUpdateView
    {
        #region Fields

        /// <summary>
        /// Must match public property names on the assembly attribute types, since
        /// CalculatePropertyValue reads them by reflection, e.g. Title on AssemblyTitleAttribute.
        /// </summary>
        private const string propertyNameTitle = "Title";
        private const string propertyNameDescription = "Description";
        private const string propertyNameProduct = "Product";
        private const string propertyNameCopyright = "Copyright";
        private const string propertyNameCompany = "Company";

        private const string xPathRoot = "ApplicationInfo/";
        /// <summary>
        /// XPath queries into the aboutProvider document; the product falls back to the KeyName
        /// element, and the link's address is its Uri attribute.
        /// </summary>
        private const string xPathTitle = "ApplicationInfo/Title";
        private const string xPathVersion = "ApplicationInfo/Version";
        private const string xPathDescription = "ApplicationInfo/Description";
        private const string xPathProduct = "ApplicationInfo/KeyName";
        private const string xPathCopyright = "ApplicationInfo/Copyright";
        private const string xPathCompany = "ApplicationInfo/Company";
        private const string xPathLink = "ApplicationInfo/Link";
        private const string xPathLinkUri = "ApplicationInfo/Link/@Uri";

        HelpViewModel viewModel;

        /// <summary>
        /// Cached by ResourceXmlDocument; stays null until the provider and its document are found.
        /// </summary>
        XmlDocument xmlDoc = null;

        #endregion Fields

        #region Properties
        HelpViewModel ViewModel
        {
            get { return viewModel; }
            set { viewModel = value; }
        }

        #endregion

        #region Constructors

        public HelpView()
        {
            // The view model is shared, taken from the main window's view model rather than
            // created per view.
            ViewModel = ApplicationState.Instance.MainWindowViewModel.HelpVM;
            this.InitializeComponent();

            // Set after InitializeComponent, since the named list box exists only once the XAML is
            // loaded.
            listBoxInfoItems.DataContext = ViewModel;
        }

        #endregion Constructors

        public void Update()
        {
        }

        #region Events

        private void hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Missing or empty targets are left unhandled. Otherwise AbsoluteUri, which requires
            // an absolute URI, goes to the view model, and marking the event handled stops further
            // routing.
            if (e.Uri != null
                && !string.IsNullOrEmpty(e.Uri.OriginalString))
            {
                string uri = e.Uri.AbsoluteUri;
                ViewModel.Open(uri);
                e.Handled = true;
            }
        }
        #endregion

        #region Properties and methods using default application info

        public string ProductTitle
        {
            get
            {
                string value = this.CalculatePropertyValue<AssemblyTitleAttribute>(HelpView.propertyNameTitle, HelpView.xPathTitle);

                // If there is no title we set Module name without extention as title.
                if (string.IsNullOrEmpty(value))
                {
                    value = Path.GetFileNameWithoutExtension(Assembly.GetExecutingAssembly().CodeBase);
                }

                return value;
            }
        }

        /// <summary>
        /// Gets the current assembly version.
        /// </summary>
        public string Version
        {
            get
            {
                string value = string.Empty;

                Version v = Assembly.GetExecutingAssembly().GetName().Version;
                if (v != null)
                {
                    value = v.ToString();
                }
                else
                {
                    // Uses the same ApplicationInfo/Version node as FileVersion, so both fallbacks
                    // show the same text.
                    value = this.GetLogicalResourceString(xPathVersion);
                }
                return value;
            }
        }

        /// <summary>
        /// Gets the current assembly file version.
        /// </summary>
        public string FileVersion
        {
            get
            {
                string value = string.Empty;

                // Reads the Win32 file version resource of the assembly file on disk, which can
                // differ from the assembly version shown by Version.
                System.Diagnostics.FileVersionInfo fvo = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location);
                if (fvo != null)
                {
                    value = fvo.FileVersion.ToString();
                }
                else
                {
                    value = this.GetLogicalResourceString(xPathVersion);
                }
                return value;
            }
        }

        public string ProductVersion
        {
            get
            {
                // Taken from the string resources rather than from assembly metadata.
                return Properties.Resources.IM_TornetecProductVersion;
            }
        }

        public string Description
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyDescriptionAttribute>(HelpView.propertyNameDescription, HelpView.xPathDescription);
            }
        }

        public string Product
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyProductAttribute>(HelpView.propertyNameProduct, HelpView.xPathProduct);
            }
        }
        public string Copyright
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyCopyrightAttribute>(HelpView.propertyNameCopyright, HelpView.xPathCopyright);
            }
        }
        public string Company
        {
            get
            {
                return this.CalculatePropertyValue<AssemblyCompanyAttribute>(HelpView.propertyNameCompany, HelpView.xPathCompany);
            }
        }

        public string LinkText
        {
            get
            {
                return this.GetLogicalResourceString(xPathLink);
            }
        }

        public string LinkUri
        {
            get
            {
                return this.GetLogicalResourceString(xPathLinkUri);
            }
        }

        private string CalculatePropertyValue<T>(string propertyName, string xpathQuery)
        {
            string result = string.Empty;
            // Only attributes declared on the executing assembly itself are read, and only the
            // first one of type T is used.
            object[] o = Assembly.GetExecutingAssembly().GetCustomAttributes(typeof(T), false);

            if (o.Length > 0)
            {
                T t = (T)o[0];
                // The property is looked up by name on the attribute's runtime type; a missing
                // property leaves the result empty.
                PropertyInfo pInfo = t.GetType().GetProperty(propertyName, BindingFlags.Instance | BindingFlags.Public);

                if (pInfo != null)
                {
                    result = pInfo.GetValue(o[0], null) as string;
                }
            }

            // If there is no title we take it from the local resource
            if (result == string.Empty)
            {
                // Only an empty string triggers the fallback. With no matching attribute, e.g. no
                // AssemblyDescriptionAttribute, the text of ApplicationInfo/Description is
                // returned; a null property value is returned as null.
                result = this.GetLogicalResourceString(xpathQuery);
            }

            return result;
        }

        protected virtual XmlDocument ResourceXmlDocument
        {
            get
            {
                if (xmlDoc == null)
                {
                    // TryFindResource searches this element's resources upward and returns null
                    // instead of throwing. While the provider or its document is missing nothing
                    // is cached, so the lookup repeats on the next read.
                    XmlDataProvider provider = this.TryFindResource("aboutProvider") as XmlDataProvider;
                    if (provider != null)
                    {
                        xmlDoc = provider.Document;
                    }
                }
                return xmlDoc;
            }
        }


        protected virtual string GetLogicalResourceString(string xpathQuery)
        {
            string value = string.Empty;

            XmlDocument resourceDocument = this.ResourceXmlDocument;
            if (resourceDocument != null)
            {
                XmlNode node = resourceDocument.SelectSingleNode(xpathQuery);
                if (node != null)
                {
                    // Attribute queries such as ApplicationInfo/Link/@Uri return the attribute
                    // value. Element queries such as ApplicationInfo/Link return the element's
                    // text, including its children's text. A missing document or node yields an
                    // empty string.
                    if (node is XmlAttribute)
                    {
                        value = node.Value;
                    }
                    else
                    {
                        value = node.InnerText;
                    }
                }
            }

            return value;
        }
        #endregion

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button is expected inside a data template whose ContentPresenter holds
            // the HelpItem as Content; clicks from any other source are ignored.
            Button b = e.OriginalSource as Button;
            if (b != null)
            {
                ContentPresenter cp = b.TemplatedParent as ContentPresenter;
                if (cp != null)
                {
                    HelpItem item = cp.Content as HelpItem;
                    if (item != null)
                    {
                        ViewModel.Execute(item);
                    }
                }
            }
        }
    }
}
