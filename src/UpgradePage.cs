/*
 * A wizard page, shown when an E3 or ITIED database already exists, that offers three choices:
 * upgrade it, overwrite it or leave it alone. ShowPage greys out overwriting when both databases
 * exist and shows the version found. ValidatePage asks for confirmation before an overwrite, then
 * records the choice in the static SelectedAction and in Common.InstallComponentDatabase.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Wizard page: what to do with the database found on the server
    /// </summary>
    internal class UpgradePage : WizardPageControl
    {
        #region Control declarations

        private Label lblInfo;
        private Label lblVersion;
        private RadioButton rbUpgrade;
        private RadioButton rbOverwrite;
        private RadioButton rbLeave;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Page code

        /// <summary>
        /// The choice made on this page; read by the ComponentsPage
        /// </summary>
        public static DatabaseAction SelectedAction { get; private set; } = DatabaseAction.UpgradeDatabase;

        public UpgradePage()
        {
            InitializeComponent();
            lblInfo.Text = ResourceStrings.LoadString("EI_UPGRADEPAGE_INFO");
            rbUpgrade.Text = ResourceStrings.LoadString("EI_UPGRADEPAGE_UPGRADE");
            rbOverwrite.Text = ResourceStrings.LoadString("EI_UPGRADEPAGE_OVERWRITE");
            rbLeave.Text = ResourceStrings.LoadString("EI_UPGRADEPAGE_LEAVE");
        }

        /// <summary>
        /// Shown when E3 or ITIED exists on the server
        /// </summary>
        public override bool ShouldShowPage
        {
            get { return Common.DatabaseE3Exists || Common.DatabaseITIEDExists; }
        }

        /// <summary>
        /// Shows the version of the database found; overwriting is offered only where the install carries
        /// it out, when just one of E3 and ITIED exists
        /// </summary>
        public override void ShowPage()
        {
            // Only E3 or only ITIED found leaves overwriting available; both found disables it.
            rbOverwrite.Enabled = !(Common.DatabaseE3Exists && Common.DatabaseITIEDExists);
            // A choice made on an earlier visit may now be disabled, so the page falls back to the
            // designer default, upgrade.
            if (rbOverwrite.Checked && !rbOverwrite.Enabled)
            {
                rbUpgrade.Checked = true;
            }
            // The version shown always comes from Common.E3VersionInfo, inserted into the
            // placeholder of the resource string.
            lblVersion.Text = string.Format(ResourceStrings.LoadString("EI_UPGRADEPAGE_VERSION"), Common.E3VersionInfo);
        }

        /// <summary>
        /// Stores the choice; overwriting asks first
        /// </summary>
        public override bool ValidatePage()
        {
            // Button2 makes No the default answer; No keeps the wizard on this page and leaves
            // SelectedAction as it was.
            if (rbOverwrite.Checked &&
                MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_DATALOST"), "E3"), Application.ProductName,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.No)
            {
                return false;
            }

            // The three buttons are exclusive, so when neither upgrade nor overwrite is checked,
            // leave was chosen: DoNothing.
            SelectedAction = rbUpgrade.Checked ? DatabaseAction.UpgradeDatabase :
                rbOverwrite.Checked ? DatabaseAction.OverwriteDatabase : DatabaseAction.DoNothing;
            // SelectedAction is static, so it outlives this page instance; Common carries the same
            // value to the install.
            Common.InstallComponentDatabase = SelectedAction;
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
            this.lblVersion = new Label();
            this.rbUpgrade = new RadioButton();
            this.rbOverwrite = new RadioButton();
            this.rbLeave = new RadioButton();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(8, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(352, 32);
            this.lblInfo.TabIndex = 0;
            // 
            // lblVersion
            // 
            this.lblVersion.Location = new Point(8, 44);
            this.lblVersion.Name = "lblVersion";
            this.lblVersion.Size = new Size(352, 20);
            this.lblVersion.TabIndex = 1;
            // 
            // rbUpgrade
            // 
            this.rbUpgrade.Checked = true;
            this.rbUpgrade.Location = new Point(8, 72);
            this.rbUpgrade.Name = "rbUpgrade";
            this.rbUpgrade.Size = new Size(352, 20);
            this.rbUpgrade.TabIndex = 2;
            this.rbUpgrade.TabStop = true;
            // 
            // rbOverwrite
            // 
            this.rbOverwrite.Location = new Point(8, 96);
            this.rbOverwrite.Name = "rbOverwrite";
            this.rbOverwrite.Size = new Size(352, 20);
            this.rbOverwrite.TabIndex = 3;
            // 
            // rbLeave
            // 
            this.rbLeave.Location = new Point(8, 120);
            this.rbLeave.Name = "rbLeave";
            this.rbLeave.Size = new Size(352, 20);
            this.rbLeave.TabIndex = 4;
            // 
            // UpgradePage
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lblVersion);
            this.Controls.Add(this.rbUpgrade);
            this.Controls.Add(this.rbOverwrite);
            this.Controls.Add(this.rbLeave);
            this.Name = "UpgradePage";
            this.Size = new Size(368, 304);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
