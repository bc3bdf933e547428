using System.Drawing;
using System.Windows.Forms;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Last wizard page: the choices before the installation, its progress and messages during it
    /// </summary>
    internal class SummaryPage : WizardPageControl
    {
        #region Control declarations

        private Label lblInfo;
        private ListBox lstSummary;
        private ProgressBar progressBar;
        private Label lblStatus;
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Page code

        public SummaryPage()
        {
            InitializeComponent();
            lblInfo.Text = ResourceStrings.LoadString("EI_SUMMARYPAGE_INFO");
        }

        /// <summary>
        /// Lists the choices: server, database action, components and folder
        /// </summary>
        public override void ShowPage()
        {
            lstSummary.Items.Clear();
            lstSummary.Items.Add(string.Format(ResourceStrings.LoadString("EI_SUMMARYPAGE_SERVER"), Common.DestinationServer.FullName));
            lstSummary.Items.Add(ResourceStrings.LoadString(
                Common.InstallComponentDatabase == DatabaseAction.UpgradeDatabase ? "EI_SUMMARYPAGE_DB_UPGRADE" :
                Common.InstallComponentDatabase == DatabaseAction.OverwriteDatabase ? "EI_SUMMARYPAGE_DB_NEW" : "EI_SUMMARYPAGE_DB_NOTHING"));
            AddComponent(Common.InstallComponentUI, "EI_COMPONENT_UI");
            AddComponent(Common.InstallComponentJobServer, "EI_COMPONENT_JOBSERVER");
            AddComponent(Common.InstallComponentCommServer, "EI_COMPONENT_COMMSERVER");
            lstSummary.Items.Add(string.Format(ResourceStrings.LoadString("EI_SUMMARYPAGE_FOLDER"), Common.DestinationPath));
        }

        /// <summary>
        /// Shows the progress bar when the installation starts
        /// </summary>
        public void StartInstallation()
        {
            lblStatus.Text = string.Empty;
            progressBar.Style = ProgressBarStyle.Marquee;
            progressBar.Visible = true;
            Application.DoEvents();
        }

        /// <summary>
        /// Hides the progress bar when the installation has finished
        /// </summary>
        public void FinishInstallation()
        {
            progressBar.Visible = false;
            Application.DoEvents();
        }

        /// <summary>
        /// Appends a line to the summary
        /// </summary>
        public void DisplaySummary(string message)
        {
            lstSummary.TopIndex = lstSummary.Items.Add(message);
            Application.DoEvents();
        }

        /// <summary>
        /// Shows the status line under the progress bar
        /// </summary>
        public void DisplayStatus(string message)
        {
            lblStatus.Text = message;
            Application.DoEvents();
        }

        /// <summary>
        /// Empties the summary
        /// </summary>
        public void ClearSummary()
        {
            lstSummary.Items.Clear();
            Application.DoEvents();
        }

        /// <summary>
        /// Turns the progress bar into count steps, starting at none
        /// </summary>
        public void ProgressChangeToBlocks(int count)
        {
            progressBar.Style = ProgressBarStyle.Blocks;
            progressBar.Maximum = count;
            progressBar.Value = 0;
            progressBar.Step = 1;
            Application.DoEvents();
        }

        /// <summary>
        /// Advances the progress bar one step
        /// </summary>
        public void ProgressPerformStep()
        {
            progressBar.PerformStep();
            Application.DoEvents();
        }

        /// <summary>
        /// Turns the progress bar back into a marquee
        /// </summary>
        public void ProgressChangeToMarquee()
        {
            progressBar.Style = ProgressBarStyle.Marquee;
            Application.DoEvents();
        }

        private void AddComponent(bool chosen, string key)
        {
            if (chosen)
            {
                lstSummary.Items.Add(string.Format(ResourceStrings.LoadString("EI_SUMMARYPAGE_COMPONENT"), ResourceStrings.LoadString(key)));
            }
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
            this.lstSummary = new ListBox();
            this.progressBar = new ProgressBar();
            this.lblStatus = new Label();
            this.SuspendLayout();
            // 
            // lblInfo
            // 
            this.lblInfo.Location = new Point(8, 8);
            this.lblInfo.Name = "lblInfo";
            this.lblInfo.Size = new Size(352, 20);
            this.lblInfo.TabIndex = 0;
            // 
            // lstSummary
            // 
            this.lstSummary.HorizontalScrollbar = true;
            this.lstSummary.Location = new Point(8, 32);
            this.lstSummary.Name = "lstSummary";
            this.lstSummary.Size = new Size(352, 212);
            this.lstSummary.TabIndex = 1;
            // 
            // progressBar
            // 
            this.progressBar.Location = new Point(8, 252);
            this.progressBar.Name = "progressBar";
            this.progressBar.Size = new Size(352, 18);
            this.progressBar.TabIndex = 2;
            this.progressBar.Visible = false;
            // 
            // lblStatus
            // 
            this.lblStatus.Location = new Point(8, 274);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(352, 28);
            this.lblStatus.TabIndex = 3;
            // 
            // SummaryPage
            // 
            this.Controls.Add(this.lblInfo);
            this.Controls.Add(this.lstSummary);
            this.Controls.Add(this.progressBar);
            this.Controls.Add(this.lblStatus);
            this.Name = "SummaryPage";
            this.Size = new Size(368, 304);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
