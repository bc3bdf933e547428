using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Wizard page: the panel types to install, one for each folder under XML\Panels
    /// </summary>
    internal class PanelsPage : WizardPageControl
    {
        #region Control declarations

        private Label lblInfo;
        private CheckedListBox lstPanels;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Page code

        public PanelsPage()
        {
            InitializeComponent();
            lblInfo.Text = ResourceStrings.LoadString("EI_PANELSPAGE_INFO");
        }

        /// <summary>
        /// Shown when the user interface or the communication server is chosen and there are panels
        /// </summary>
        public override bool ShouldShowPage
        {
            get { return (Common.InstallComponentUI || Common.InstallComponentCommServer) && GetPanelTypes().Length > 0; }
        }

        /// <summary>
        /// Lists the panel types, all checked, the first time the page is shown
        /// </summary>
        public override void ShowPage()
        {
            if (lstPanels.Items.Count == 0)
            {
                foreach (string type in GetPanelTypes())
                {
                    lstPanels.Items.Add(type, true);
                }
            }
        }

        /// <summary>
        /// Deletes the user interface's files of the unchecked panel types
        /// </summary>
        public void DeleteUnusedPanelFiles()
        {
            DeleteUnused("E3UI", "Panels");
        }

        /// <summary>
        /// Deletes the communication server's files of the unchecked panel types
        /// </summary>
        public void DeleteUnusedDMAPFiles()
        {
            DeleteUnused("E4CommServer", "DMAP");
        }

        private void DeleteUnused(string component, string folder)
        {
            for (int i = 0; i < lstPanels.Items.Count; i++)
            {
                if (!lstPanels.GetItemChecked(i))
                {
                    CommonUtils.DeleteTree(Path.Combine(Common.DestinationPath, component, folder, (string)lstPanels.Items[i]));
                }
            }
        }

        private static string[] GetPanelTypes()
        {
            string path = Path.Combine(Common.SourcePath, "XML", "Panels");
            if (!Directory.Exists(path))
            {
                return new string[0];
            }

            string[] types = Directory.GetDirectories(path);
            for (int i = 0; i < types.Length; i++)
            {
                types[i] = Path.GetFileName(types[i]);
            }
            System.Array.Sort(types);
            return types;
        }

        #endregion

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblInfo = new Label();
            this.lstPanels = new CheckedListBox();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(8, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(352, 32);
            this.lblInfo.TabIndex = 0;
            // 
            // lstPanels
            // 
            this.lstPanels.CheckOnClick = true;
            this.lstPanels.Location = new Point(8, 44);
            this.lstPanels.Name = "lstPanels";
            this.lstPanels.Size = new Size(352, 244);
            this.lstPanels.TabIndex = 1;
            // 
            // PanelsPage
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lstPanels);
            this.Name = "PanelsPage";
            this.Size = new Size(368, 304);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
