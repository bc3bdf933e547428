/*
 * Wizard page that chooses whether the databases go to this computer or to another server. Its
 * static UseLocalServer outlives the page and decides whether NamedInstancePage is shown. For
 * another server, validation tests a connection to its master database, records it as
 * Common.DestinationServer and runs DbCheck.CheckDatabases, so later pages see which databases
 * exist. For this computer, that work is done when NamedInstancePage is validated.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Wizard page: the database server, this computer or another server
    /// </summary>
    internal class DatabasePage : WizardPageControl
    {
        #region Control declarations

        private Label lblInfo;
        private RadioButton rbLocal;
        private RadioButton rbRemote;
        private TextBox txtServer;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Page code

        /// <summary>
        /// True when the databases go to this computer; read by the NamedInstancePage
        /// </summary>
        public static bool UseLocalServer { get; private set; } = true;

        public DatabasePage()
        {
            InitializeComponent();
            lblInfo.Text = ResourceStrings.LoadString("EI_DBPAGE_INFO");
            rbLocal.Text = ResourceStrings.LoadString("EI_DBPAGE_LOCAL");
            rbRemote.Text = ResourceStrings.LoadString("EI_DBPAGE_REMOTE");
        }

        /// <summary>
        /// Stores the choice; another server must answer, it becomes the destination server
        /// and the database checks run
        /// </summary>
        public override bool ValidatePage()
        {
            // Stored before any check, so a failed validation for another server still leaves
            // UseLocalServer false.
            UseLocalServer = rbLocal.Checked;
            if (UseLocalServer)
            {
                // Nothing is checked here. The local instance is verified and the destination
                // server set when NamedInstancePage is validated.
                return true;
            }

            string name = txtServer.Text.Trim();
            if (name.Length == 0)
            {
                MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_SERVER_EMPTY"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The wait cursor covers the connection attempt to the master database.
            Cursor.Current = Cursors.WaitCursor;
            if (!CommonUtils.CanOpenDBConnection(name, "master", false))
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_SERVER_UNREACHABLE"), name), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Order matters: CheckDatabases reads Common.DestinationServer.FullName, so the server
            // must be set first.
            Common.DestinationServer.SetServerInfo(name);
            DbCheck.CheckDatabases();
            return true;
        }

        private void rbRemote_CheckedChanged(object sender, System.EventArgs e)
        {
            // The server box can be edited only while another server is chosen. The designer
            // starts it disabled because rbLocal starts checked.
            txtServer.Enabled = rbRemote.Checked;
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
            this.rbLocal = new RadioButton();
            this.rbRemote = new RadioButton();
            this.txtServer = new TextBox();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(8, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(352, 32);
            this.lblInfo.TabIndex = 0;
            // 
            // rbLocal
            // 
            this.rbLocal.Checked = true;
            this.rbLocal.Location = new Point(8, 48);
            this.rbLocal.Name = "rbLocal";
            this.rbLocal.Size = new Size(352, 20);
            this.rbLocal.TabIndex = 1;
            this.rbLocal.TabStop = true;
            // 
            // rbRemote
            // 
            this.rbRemote.Location = new Point(8, 72);
            this.rbRemote.Name = "rbRemote";
            this.rbRemote.Size = new Size(352, 20);
            this.rbRemote.TabIndex = 2;
            this.rbRemote.CheckedChanged += new System.EventHandler(this.rbRemote_CheckedChanged);
            // 
            // txtServer
            // 
            this.txtServer.Enabled = false;
            this.txtServer.Location = new Point(26, 96);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new Size(334, 21);
            this.txtServer.TabIndex = 3;
            // 
            // DatabasePage
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.rbLocal);
            this.Controls.Add(this.rbRemote);
            this.Controls.Add(this.txtServer);
            this.Name = "DatabasePage";
            this.Size = new Size(368, 304);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
