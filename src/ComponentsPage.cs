/*
 * Wizard page that shows the destination folder and, when validated, writes the chosen folder, the
 * component flags and the database action into the shared Common state. Every checkbox starts
 * checked, so by default all components are chosen. The database action depends on the existence
 * flags that DbCheck.CheckDatabases sets on Common, so it uses whatever those flags hold when this
 * page is validated.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Wizard page: the components to install and the destination folder
    /// </summary>
    internal class ComponentsPage : WizardPageControl
    {
        #region Control declarations

        private Label lblInfo;
        private CheckBox chkDatabase;
        private CheckBox chkUI;
        private CheckBox chkJobServer;
        private CheckBox chkCommServer;
        private Label lblFolder;
        private TextBox txtFolder;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Page code

        public ComponentsPage()
        {
            InitializeComponent();
            lblInfo.Text = ResourceStrings.LoadString("EI_COMPONENTSPAGE_INFO");
            chkDatabase.Text = ResourceStrings.LoadString("EI_COMPONENT_DATABASE");
            chkUI.Text = ResourceStrings.LoadString("EI_COMPONENT_UI");
            chkJobServer.Text = ResourceStrings.LoadString("EI_COMPONENT_JOBSERVER");
            chkCommServer.Text = ResourceStrings.LoadString("EI_COMPONENT_COMMSERVER");
            lblFolder.Text = ResourceStrings.LoadString("EI_COMPONENTSPAGE_FOLDER");
        }

        /// <summary>
        /// Fills in the destination folder
        /// </summary>
        public override void ShowPage()
        {
            // Reads the shared value each time the page appears, so a folder accepted earlier by
            // ValidatePage is shown again.
            txtFolder.Text = Common.DestinationPath;
        }

        /// <summary>
        /// Stores the components, the database action and the destination folder
        /// </summary>
        public override bool ValidatePage()
        {
            // Trimming makes a folder of only spaces count as empty, and "  C:\Data " is stored as
            // "C:\Data".
            string folder = txtFolder.Text.Trim();
            if (folder.Length == 0)
            {
                MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_FOLDER_EMPTY"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returns before any shared state is written, so a rejected page leaves Common
                // unchanged.
                return false;
            }

            // Other code builds paths from this value, such as DbCheck's Database subfolder and
            // PanelsPage's component folders, so database and panel files are looked for under the
            // new folder.
            Common.DestinationPath = folder;
            Common.InstallComponentUI = chkUI.Checked;
            Common.InstallComponentJobServer = chkJobServer.Checked;
            Common.InstallComponentCommServer = chkCommServer.Checked;

            if (!chkDatabase.Checked)
            {
                Common.InstallComponentDatabase = DatabaseAction.DoNothing;
            }
            else if (!Common.DatabaseE3Exists && !Common.DatabaseITIEDExists)
            {
                // With neither E3 nor ITIED on the destination server there is nothing to upgrade,
                // so a fresh database is installed. Both flags stay false until
                // DbCheck.CheckDatabases has run.
                Common.InstallComponentDatabase = DatabaseAction.OverwriteDatabase;
            }
            else
            {
                // When either database exists, the action is taken from
                // UpgradePage.SelectedAction.
                Common.InstallComponentDatabase = UpgradePage.SelectedAction;
            }
            return true;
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
            this.chkDatabase = new CheckBox();
            this.chkUI = new CheckBox();
            this.chkJobServer = new CheckBox();
            this.chkCommServer = new CheckBox();
            this.lblFolder = new Label();
            this.txtFolder = new TextBox();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(8, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(352, 20);
            this.lblInfo.TabIndex = 0;
            // 
            // chkDatabase
            // 
            this.chkDatabase.Checked = true;
            this.chkDatabase.Location = new Point(8, 32);
            this.chkDatabase.Name = "chkDatabase";
            this.chkDatabase.Size = new Size(352, 20);
            this.chkDatabase.TabIndex = 1;
            // 
            // chkUI
            // 
            this.chkUI.Checked = true;
            this.chkUI.Location = new Point(8, 56);
            this.chkUI.Name = "chkUI";
            this.chkUI.Size = new Size(352, 20);
            this.chkUI.TabIndex = 2;
            // 
            // chkJobServer
            // 
            this.chkJobServer.Checked = true;
            this.chkJobServer.Location = new Point(8, 80);
            this.chkJobServer.Name = "chkJobServer";
            this.chkJobServer.Size = new Size(352, 20);
            this.chkJobServer.TabIndex = 3;
            // 
            // chkCommServer
            // 
            this.chkCommServer.Checked = true;
            this.chkCommServer.Location = new Point(8, 104);
            this.chkCommServer.Name = "chkCommServer";
            this.chkCommServer.Size = new Size(352, 20);
            this.chkCommServer.TabIndex = 4;
            // 
            // lblFolder
            // 
            this.lblFolder.Location = new Point(8, 140);
            this.lblFolder.Name = "lblFolder";
            this.lblFolder.Size = new Size(352, 20);
            this.lblFolder.TabIndex = 5;
            // 
            // txtFolder
            // 
            this.txtFolder.Location = new Point(8, 160);
            this.txtFolder.Name = "txtFolder";
            this.txtFolder.Size = new Size(352, 21);
            this.txtFolder.TabIndex = 6;
            // 
            // ComponentsPage
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.chkDatabase);
            this.Controls.Add(this.chkUI);
            this.Controls.Add(this.chkJobServer);
            this.Controls.Add(this.chkCommServer);
            this.Controls.Add(this.lblFolder);
            this.Controls.Add(this.txtFolder);
            this.Name = "ComponentsPage";
            this.Size = new Size(368, 304);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
