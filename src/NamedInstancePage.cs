using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Wizard page: the SQL Server instance on this computer
    /// </summary>
    internal class NamedInstancePage : WizardPageControl
    {
        #region Control declarations

        private Label lblInfo;
        private TextBox txtInstance;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Page code

        public NamedInstancePage()
        {
            InitializeComponent();
            lblInfo.Text = ResourceStrings.LoadString("EI_INSTANCEPAGE_INFO");
        }

        /// <summary>
        /// Shown only when the databases go to this computer
        /// </summary>
        public override bool ShouldShowPage
        {
            get { return DatabasePage.UseLocalServer; }
        }

        /// <summary>
        /// Fills in the instance of the local server (empty for the default instance)
        /// </summary>
        public override void ShowPage()
        {
            string name = Common.LocalServer.FullName;
            int idx = name.IndexOf('\\');
            txtInstance.Text = idx < 0 ? string.Empty : name.Substring(idx + 1);
        }

        /// <summary>
        /// The instance must answer; it becomes the local and the destination server
        /// and the database checks run
        /// </summary>
        public override bool ValidatePage()
        {
            string instance = txtInstance.Text.Trim();
            string name = instance.Length == 0 ? "." : ".\\" + instance;

            Cursor.Current = Cursors.WaitCursor;
            if (!CommonUtils.CanOpenDBConnection(name, "master", false))
            {
                Cursor.Current = Cursors.Default;
                MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_SERVER_UNREACHABLE"), name), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            Common.LocalServer.SetServerInfo(name);
            Common.DestinationServer.SetServerInfo(name);
            DbCheck.CheckDatabases();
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
            this.txtInstance = new TextBox();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(8, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(352, 32);
            this.lblInfo.TabIndex = 0;
            // 
            // txtInstance
            // 
            this.txtInstance.Location = new Point(8, 44);
            this.txtInstance.Name = "txtInstance";
            this.txtInstance.Size = new Size(352, 21);
            this.txtInstance.TabIndex = 1;
            // 
            // NamedInstancePage
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.txtInstance);
            this.Name = "NamedInstancePage";
            this.Size = new Size(368, 304);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
