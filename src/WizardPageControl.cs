using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// A page of the wizard. Each page sets its Name to its class name: the form finds pages by Name.
    /// </summary>
    public class WizardPageControl : UserControl
    {
        /// <summary>
        /// False when the page is skipped
        /// </summary>
        public virtual bool ShouldShowPage
        {
            get { return true; }
        }

        /// <summary>
        /// Fills the page from Common before it is shown
        /// </summary>
        public virtual void ShowPage()
        {
        }

        /// <summary>
        /// Stores the page's choices in Common; false, with a message, to stay on the page
        /// </summary>
        public virtual bool ValidatePage()
        {
            return true;
        }
    }
}
