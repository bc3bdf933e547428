/*
 * Runs a multi-page setup wizard that checks the machine, prepares SQL Server databases, then
 * starts component setup programs and applies database scripts. The constructor builds the page
 * list and runs the requirement and database detection steps through DbCheck. It then either shows
 * the first page or, in the "UI_CS" command-line mode, goes straight to installation. Back, Next
 * and Cancel move Common.CurrentPage through the page list, and moving past the last page calls
 * RunInstallations, which runs each selected component in a fixed order and reports to the summary
 * page, the last list entry. Shared state lives in the static Common settings, in the cached
 * osqlPath, and in osql_StdOut, which gathers the output of each external osql run.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Xml;

using Microsoft.Win32;

using CommonTools;

namespace EnterpriseInstaller
{
    public class frmMain :  Form
    {
        #region Constants

        /// <summary>
        /// Windows Installer exit codes tested by RunWindowsInstaller31. Zero counts as success,
        /// and either reboot code is reported as needing a restart and ends that step with false.
        /// </summary>
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_SUCCESS_REBOOT_REQUIRED = 3010;
        private const int ERROR_SUCCESS_REBOOT_INITIATED = 1641;

        #endregion

        // sql script description
        class SqlScript
        {
            /// <summary>
            /// Pairs a target database name with a script file path. RunDbUpgradeScripts runs these
            /// entries in list order, and the ending of Filename decides whether an entry goes
            /// through osql, a bulk insert or a compressed XML update.
            /// </summary>
            public string Database;
            public string Filename;
            public SqlScript(string database,string file)
            {
                Database=database;
                Filename=file;
            }
        }

        #region Control declarations

        /// <summary>
        /// Selects which UPDATE text GetCommandText builds for an XML file. The string value of
        /// each template member is used verbatim as the JobTitle to match, so UploadTemplate
        /// matches the row titled 'Full Upload'; the empty text on Panel is never read.
        /// </summary>
        private enum DefaultValueType
        {
            [StringValue("")]
            Panel,
            [StringValue("Full Upload")]
            UploadTemplate,
            [StringValue("Full Download")]
            DownloadTemplate,
            [StringValue("Custom")]
            CustomTemplate
        };

        /// <summary>
        /// Attaches a fixed text to an enum member; StringEnum.GetStringValue reads it back through
        /// reflection.
        /// </summary>
        public class StringValueAttribute : System.Attribute
        {
            private string _value;

            public StringValueAttribute(string value)
            {
                _value = value;
            }

            public string Value
            {
                get { return _value; }
            }

        }

        public static class StringEnum
        {
            /// <summary>
            /// Finds the enum field whose name equals value.ToString() and returns the text of its
            /// first StringValueAttribute, or null when the member has none. The value must be a
            /// declared member: for a combined or undefined value GetField finds no field and the
            /// chained call throws NullReferenceException.
            /// </summary>
            public static string GetStringValue(Enum value)
            {
                string output = null;
                StringValueAttribute[] attrs =
                value.GetType().GetField(value.ToString()).GetCustomAttributes(typeof(StringValueAttribute), false) as StringValueAttribute[];
                if (attrs.Length > 0)
                {
                    output = attrs[0].Value;
                }

                return output;
            }
        }

        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Button btnCancel;
        private System.Windows.Forms.Button btnBack;
        private System.Windows.Forms.Button btnNext;
        private System.Windows.Forms.Panel panel1;
        /// <summary>
        /// Stops the job server service only when the status check reports it running. Every
        /// exception is caught and ignored, so a missing service or a failed stop does not
        /// interrupt the constructor, which calls this before detaching or moving database files.
        /// </summary>
        private void StopServiceIfRunning()
        {
            try
            {
                bool bServiceExists;
                bool bIsRunning;

                CommonUtils.ServiceExists("E3JobServer", out bServiceExists, out bIsRunning);
                if (bIsRunning)
                {
                    CommonUtils.StopService("E3JobServer");
                }
            }
            catch { }
        }
        
        private System.ComponentModel.IContainer components = null;

        #endregion

        #region Member variables

        /// <summary>
        /// Pages in wizard order; Common.CurrentPage is an index into this list. Several methods
        /// cast the last entry to SummaryPage, so new pages have to be added before it.
        /// </summary>
        private List<WizardPageControl> wizardPages = new List<WizardPageControl>();
        /// <summary>
        /// Standard output of the latest osql run. It is cleared before each run, extended by
        /// osql_OutputDataRecieved, and copied into the summary when osql exits with a non-zero
        /// code.
        /// </summary>
        private string osql_StdOut = "";
        /// <summary>
        /// Set when the user chooses to stop after failed upgrade scripts. The Close() call that
        /// follows is reported to FormClosing as a user close, and this flag lets it skip the exit
        /// question.
        /// </summary>
        private bool _dbUpdateError = false;

        #endregion

        #region Main form code

        /// <summary>
        /// Builds the pages, then runs the startup steps in order before the user can press
        /// anything: requirements, database detection with an optional SQL Server install, moving
        /// or attaching database files, removal of stale registry settings, and finally either the
        /// first page or the preset UI_CS install. Buttons stay disabled until one of these paths
        /// enables them. Each early return leaves Next and Cancel usable, except a failed
        /// requirement check, which offers only Close.
        /// </summary>
        public frmMain()
        {
            //
            // Required for Windows Form Designer support
            //
            InitializeComponent();

            //
            // Wizard Pages
            wizardPages.Add(new DatabasePage());
            wizardPages.Add(new NamedInstancePage());
            wizardPages.Add(new UpgradePage());
            wizardPages.Add(new ComponentsPage());
            wizardPages.Add(new PanelsPage());
            wizardPages.Add(new SummaryPage());

            // Every page fills the shared panel and starts hidden; ShowPage later makes exactly
            // one of them visible.
            for (int i = 0; i < wizardPages.Count; i++)
            {
                this.panel1.Controls.Add(wizardPages[i]);
                wizardPages[i].Size = this.panel1.Size;
                wizardPages[i].Location = new Point(0, 0);
                wizardPages[i].Dock = DockStyle.Fill;
                wizardPages[i].Visible = false;
            }

            // The first page is visible but all three buttons stay disabled while the detection
            // below runs, so the user cannot move or cancel part way through it.
            wizardPages[0].Visible = true;
            this.btnBack.Enabled = false;
            this.btnNext.Enabled = false;
            this.btnCancel.Enabled = false;

            // Show and Refresh draw the form now, before the synchronous detection calls and
            // message boxes that follow run inside the constructor.
            SetCaptionText();
            Show();
            Refresh();

            // On a failed requirement check the page is disabled, Cancel becomes the only enabled
            // button, labelled Close, and InstallComplete is set so neither Cancel nor closing the
            // window asks for confirmation.
            if (!CheckRequirements())
            {
                wizardPages[0].Enabled = false;
                btnCancel.Text = ResourceStrings.LoadString("EI_BTN_CLOSE");
                btnCancel.Enabled = true;

                Common.InstallComplete = true;
                return;
            }

            string sError = string.Empty;
            // The detection result picks the path below. Succeed and SqlInstallationIsRequired may
            // first offer the SQL Server installer; Succeed and DbFilesMustBeMoved both stop the
            // service and move the database to a new engine; DbFilesExistWithoutAttaching only
            // attaches files. Any other result skips all three blocks.
            DbCheck.EDbPreparationResult preparationResult = DbCheck.RunDbDetection();
            if (preparationResult == DbCheck.EDbPreparationResult.Succeed ||
                preparationResult == DbCheck.EDbPreparationResult.SqlInstallationIsRequired)
            {
                string sInstallerFileName;
                bool installerExists;

                DetermineSqlPaths(out sInstallerFileName, out installerExists);
                // The condition is evaluated left to right and stops early. The question appears
                // only when an installer file was found, and the installer runs only after a Yes.
                // Only an installer run that leaves no instance ends the constructor here; a
                // missing installer or a No continues with the current result.
                if (installerExists &&
                    MessageBox.Show(this, ResourceStrings.LoadString("EI_SUMMARY_SQLSERVER_REQUIRED"),
                        ResourceStrings.LoadString("EI_MSG_INSTALLATION_EXIT"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes &&
                    !RunSqlServerInstaller(sInstallerFileName))
                {
                    this.btnBack.Enabled = false;
                    this.btnNext.Enabled = true;
                    this.btnCancel.Enabled = true;

                    MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_SQL_SERVER_INSTALLATION_ISNOTCOMPLETE"), ResourceStrings.LoadString("EI_MSG_INSTALLATION_EXIT"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return;
                }

                // SqlInstallationIsRequired leaves preparationResult unchanged, so none of the
                // later detection blocks run for it.
                if (preparationResult == DbCheck.EDbPreparationResult.Succeed)
                {
                    // ... we have connected successfully to a databese that has E3 data
                    StopServiceIfRunning();
                    string newEngine = string.Empty;
                    // On success the result becomes AttachingToNewEngineSucceed, so the
                    // DbFilesMustBeMoved and DbFilesExistWithoutAttaching blocks below are
                    // skipped. The registry is pointed at the new engine only when a non-empty
                    // engine name comes back.
                    preparationResult = DbCheck.DetachFromPreviousDbAndAttachToNewDb(ref sError, ref newEngine);
                    if (preparationResult == DbCheck.EDbPreparationResult.AttachingToNewEngineSucceed)
                    {
                        if (!String.IsNullOrEmpty(newEngine))
                            DbCheck.ChangeRegistryKeys(newEngine);
                    }
                    else
                    {
                        // Moving failed. The text collected in sError is appended to the message,
                        // and the constructor stops with Next and Cancel enabled instead of
                        // continuing the detection steps.
                        this.btnBack.Enabled = false;
                        this.btnNext.Enabled = true;
                        this.btnCancel.Enabled = true;

                        MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_SQL_SERVER_MOVING_DB_ERROR") + sError,
                            ResourceStrings.LoadString("EI_MSG_INSTALLATION_EXIT"),
                            MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                        return;
                    }
                }
            }

            // Runs the same stop, detach-and-attach and registry sequence as above, here reached
            // directly from the detection result.
            if (preparationResult == DbCheck.EDbPreparationResult.DbFilesMustBeMoved)
            {
                StopServiceIfRunning();
                string newEngine = string.Empty;
                preparationResult = DbCheck.DetachFromPreviousDbAndAttachToNewDb(ref sError, ref newEngine);
                if (preparationResult == DbCheck.EDbPreparationResult.AttachingToNewEngineSucceed)
                {
                    if (!String.IsNullOrEmpty(newEngine))
                        DbCheck.ChangeRegistryKeys(newEngine);
                }
                else
                {
                    this.btnBack.Enabled = false;
                    this.btnNext.Enabled = true;
                    this.btnCancel.Enabled = true;

                    MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_SQL_SERVER_MOVING_DB_ERROR") + sError,
                        ResourceStrings.LoadString("EI_MSG_INSTALLATION_EXIT"),
                        MessageBoxButtons.OK, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1);
                    return;
                }
            }

            // Attaches database files that exist but are not attached. A failed attach is not
            // reported here, and startup continues.
            if (preparationResult == DbCheck.EDbPreparationResult.DbFilesExistWithoutAttaching)
            {
                string newEngine = string.Empty;
                preparationResult = DbCheck.RunDbAttachingFiles(ref sError, ref newEngine);
                if (preparationResult == DbCheck.EDbPreparationResult.AttachingToNewEngineSucceed && !string.IsNullOrEmpty(newEngine))
                    DbCheck.ChangeRegistryKeys(newEngine);
            }

            //... remove the old registry keys when no database files exist
            try
            {
                // Deletes the whole settings key only when no database files exist and the key is
                // present; OpenSubKey returns null for a missing key, so DeleteSubKeyTree is not
                // called on it. Any failure is shown as a warning, and startup continues.
                if (!DbCheck.CheckIfDbFilesExist() &&
                    Registry.LocalMachine.OpenSubKey("SOFTWARE\\ITI Enterprise") != null)
                {
                    Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ITI Enterprise");
                }
            }
            catch(Exception ex)
            {
                MessageBox.Show("Error during removing old registry keys: " + ex.Message,
                    "Repairing registry keys", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // If this install package is "silent"
            if (Common.CommandLineComponents == "UI_CS")
            {
                // Pre-set some components.
                Common.InstallComponentDatabase = DatabaseAction.DoNothing;
                Common.InstallComponentDatabaseEngine = false;
                Common.InstallComponentUI = true;
                Common.InstallComponentCommServer = true;
                Common.InstallComponentJobServer = false;

                // In UI_CS mode no database work is planned and only the UI and communication
                // server are preset. The server name comes from the value stored by an earlier
                // install, and stays as it was when the key does not exist.
                RegistryKey rkITIE = Registry.LocalMachine.OpenSubKey("SOFTWARE\\ITI Enterprise");
                if (rkITIE != null)
                {
                    string srvrName = Convert.ToString(rkITIE.GetValue("DBServerName", ""));
                    Common.DestinationServer.SetServerInfo(srvrName);
                }

                // Show the *last* panel... this will get incremented as we run through the loops below.
                Common.CurrentPage = wizardPages.Count - 1;
                // Setting the index to the last page and then calling ShowNextPage starts
                // installation at once. With six pages the index is 5; ShowNextPage raises it to
                // 6, which equals Count, so the install branch runs.
                ShowPage(Common.CurrentPage);
                ShowNextPage();
            }
            else
            {
                // Interactive mode: the first page initialises under a wait cursor, and then Next
                // and Cancel are enabled.
                Cursor.Current = Cursors.WaitCursor;
                wizardPages[0].ShowPage();
                this.btnNext.Enabled = true;
                this.btnCancel.Enabled = true;
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Asks for confirmation unless the install is complete, with No as the default button,
        /// then deletes the XML folder under the application path and exits. Application.Exit
        /// raises FormClosing with CloseReason.ApplicationExitCall rather than UserClosing, so
        /// frmMain_FormClosing does not ask the same question again.
        /// </summary>
        private void btnCancel_Click(object sender, System.EventArgs e)
        {
            if (!Common.InstallComplete)
            {
                if (MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_INSTALLATION_ISNOTCOMPLETE"), ResourceStrings.LoadString("EI_MSG_INSTALLATION_EXIT"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                    return;
            }

            CommonUtils.DeleteTree(System.IO.Path.Combine(Common.CurrentApplicationPath, "XML\\"));

            Application.Exit();
        }

        /// <summary>
        /// Moves forward only when the current page accepts its input; on the last page
        /// ShowNextPage then starts the installation.
        /// </summary>
        private void btnNext_Click(object sender, System.EventArgs e)
        {
            if (this.ValidatePage())
            {
                this.ShowNextPage();
            }
        }

        private void btnBack_Click(object sender, System.EventArgs e)
        {
            ShowPrevPage();
        }

        /// <summary>
        /// Makes only pageNumber visible, lets that page refresh itself, then sets the buttons:
        /// Back is disabled on page 0, and Next reads Install on the last page. pageNumber must be
        /// a valid index into wizardPages.
        /// </summary>
        private void ShowPage(int pageNumber)
        {
            for (int i = 0; i < wizardPages.Count; i++)
            {
                if (i == pageNumber)
                {
                    wizardPages[i].Visible = true;
                }
                else
                {
                    wizardPages[i].Visible = false;
                }
            }

            if (pageNumber == 0)
            {
                this.btnBack.Enabled = false;
            }
            else
            {
                this.btnBack.Enabled = true;
            }

            wizardPages[pageNumber].ShowPage();

            if (pageNumber == wizardPages.Count - 1)
            {
                this.btnNext.Text = ResourceStrings.LoadString("EI_BTN_INSTALL");
            }
            else
            {
                this.btnNext.Text = ResourceStrings.LoadString("EI_BTN_NEXT");
            }
        }

        /// <summary>
        /// Advances Common.CurrentPage, skipping pages whose ShouldShowPage is false. An index
        /// still inside the list shows that page. An index that reaches Count means Next was
        /// pressed on the last page, so the installation runs.
        /// </summary>
        private void ShowNextPage()
        {
            ++Common.CurrentPage;

            while (Common.CurrentPage < wizardPages.Count && wizardPages[Common.CurrentPage] != null && !wizardPages[Common.CurrentPage].ShouldShowPage)
            {
                if (wizardPages[Common.CurrentPage + 1] == null)
                    break;
                ++Common.CurrentPage;
            }

            if (Common.CurrentPage < wizardPages.Count)
            {
                ShowPage(Common.CurrentPage);
            }
            else
            {
                //Install it
                this.btnBack.Enabled = false;
                // Every button stays disabled while RunInstallations runs. Cancel is relabelled
                // Close and enabled again only after FinishInstallation, so it cannot interrupt
                // the install.
                this.btnNext.Enabled = false;
                this.btnCancel.Enabled = false;
                this.btnCancel.Text = ResourceStrings.LoadString("EI_BTN_CLOSE");

                (wizardPages[wizardPages.Count - 1] as SummaryPage).StartInstallation();

                // Any exception from the install steps is shown with its full text and then
                // absorbed, so FinishInstallation and the re-enabled Close button below still
                // follow.
                try
                {
                    RunInstallations();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ResourceStrings.LoadString("EI_MSG_UNEXPECTEDERROR") + ex.ToString(), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                }

                (wizardPages[wizardPages.Count - 1] as SummaryPage).FinishInstallation();
                this.btnCancel.Enabled = true;
            }
        }

        /// <summary>
        /// Moves back, skipping hidden pages, but never below index 0: page 0 is shown even when it
        /// reports ShouldShowPage false. It then restores the Cancel label and enables the button.
        /// </summary>
        private void ShowPrevPage()
        {
            --Common.CurrentPage;
            while (!wizardPages[Common.CurrentPage].ShouldShowPage)
            {
                if (Common.CurrentPage > 0 && wizardPages[Common.CurrentPage - 1] != null)
                    --Common.CurrentPage;
                else break;
            }
            ShowPage(Common.CurrentPage);
            this.btnCancel.Text = ResourceStrings.LoadString("EI_BTN_CANCEL");
            this.btnCancel.Enabled = true;
        }

        /// <summary>
        /// Delegates to the current page and then resets the cursor to the default, whatever the
        /// page set while validating.
        /// </summary>
        private bool ValidatePage()
        {
            bool ret = wizardPages[Common.CurrentPage].ValidatePage();
            Cursor.Current = Cursors.Default;

            return (ret);
        }

        /// <summary>
        /// Fails, with an error box, on an OS major version below 5 or a user outside the
        /// Administrators role; only the OS failure is also logged. Otherwise it records optional
        /// version data in Common: the Internet Explorer version from the registry, or null when
        /// that string does not parse, and the MDAC version that RunMdacInstall compares later.
        /// Missing registry values leave these properties unchanged.
        /// </summary>
        private bool CheckRequirements()
        {
            OperatingSystem osInfo = Environment.OSVersion;

            if (osInfo.Version.Major < 5)
            {
                string strError = ResourceStrings.LoadString("EI_MSG_OS_NOTSUPPORTED");
                CommonUtils.LogSetupMessage(strError);
                MessageBox.Show(this, strError, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            WindowsIdentity current = WindowsIdentity.GetCurrent();
            WindowsPrincipal wp = new WindowsPrincipal(current);
            if (!wp.IsInRole(WindowsBuiltInRole.Administrator))
            {
                MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_ADMIN_TO_INSTALL"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }

            // check for the IE version
            string strVersion = Convert.ToString(CommonUtils.GetRegistryValue(Registry.LocalMachine, @"SOFTWARE\Microsoft\Internet Explorer", "Version", ""));
            if (!String.IsNullOrEmpty(strVersion))
            {
                try
                {
                    Common.InternetExplorerVersion = new Version(strVersion);
                }
                catch
                {
                    Common.InternetExplorerVersion = null;
                }
            }

            // check for the MDAC version
            string strMDACPath = Convert.ToString(CommonUtils.GetRegistryValue(Registry.ClassesRoot, "CLSID\\{00000514-0000-0010-8000-00AA006D2EA4}\\InprocServer32", "", ""));
            // The InprocServer32 default value holds the path of the registered DLL. Its file
            // version becomes Common.MdacVersion only when that file exists.
            if (!String.IsNullOrEmpty(strMDACPath) && File.Exists(strMDACPath))
            {
                FileVersionInfo fvInfo = FileVersionInfo.GetVersionInfo(strMDACPath);
                Common.MdacVersion = new Version(fvInfo.FileMajorPart, fvInfo.FileMinorPart, fvInfo.FileBuildPart, fvInfo.FilePrivatePart);
            }

            return true;
        }

        /// <summary>
        /// True when msi.dll in the system directory is newer than 3.0, that is major above 3, or
        /// major 3 with minor above 0. For example 3.1 and 4.5 pass, 3.0 and 2.0 fail, and a
        /// missing file fails.
        /// </summary>
        private bool CheckForWindowsInstaller31()
        {
            if (File.Exists(Path.Combine(Environment.SystemDirectory, "msi.dll")))
            {
                FileVersionInfo fvInfo = FileVersionInfo.GetVersionInfo(Path.Combine(Environment.SystemDirectory, "msi.dll"));
                if (fvInfo.FileMajorPart > 3 || (fvInfo.FileMajorPart>=3 && fvInfo.FileMinorPart > 0))
                {
                    return true;
                }

                return false;
            }
            else
            {
                return false;
            }
        }

        #region General

        /// <summary>
        /// Loads the three button captions and the window title from the resource strings.
        /// </summary>
        private void SetCaptionText()
        {
            this.btnBack.Text = ResourceStrings.LoadString("EI_BTN_BACK");
            this.btnNext.Text = ResourceStrings.LoadString("EI_BTN_NEXT");
            this.btnCancel.Text = ResourceStrings.LoadString("EI_BTN_CANCEL");

            this.Text = ResourceStrings.LoadString("EI_FRMMAIN_CAP");
        }

        #endregion

        /// <summary>
        /// Asks only for a user close while the install is incomplete. Closes from Application.Exit
        /// and the Close() after failed upgrade scripts pass without a question, and answering No
        /// cancels the close.
        /// </summary>
        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!Common.InstallComplete && e.CloseReason == CloseReason.UserClosing && !_dbUpdateError) 
            {
                if (MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_INSTALLATION_ISNOTCOMPLETE"), ResourceStrings.LoadString("EI_MSG_INSTALLATION_EXIT"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.No)
                    e.Cancel = true;
            }
        }

        #endregion

        #region Progress methods
        /// <summary>
        /// Linear search by control Name that returns null when no page matches. Callers cast the
        /// result with as and call it directly, so each page's Name must equal the string they
        /// pass.
        /// </summary>
        private WizardPageControl FindWizardPage(string name)
        {
            for (int i = 0; i < wizardPages.Count; ++i)
            {
                if (wizardPages[i].Name == name)
                    return wizardPages[i];
            }

            return null;
        }

        /// <summary>
        /// Display a summary
        /// </summary>
        /// <param name="message"></param>
        private void DisplaySummary(string message)
        {
            // Each summary line is written to the setup log before it reaches the summary page,
            // which is taken to be the last entry in wizardPages.
            CommonUtils.LogSetupMessage(message);
            (wizardPages[wizardPages.Count - 1] as SummaryPage).DisplaySummary(message);
        }

        /// <summary>
        /// Display the Status (this appears below the progress bar)
        /// </summary>
        /// <param name="message"></param>
        private void DisplayStatus(string message)
        {
            (FindWizardPage("SummaryPage") as SummaryPage).DisplayStatus(message);
        }
        #endregion

        #region Main installation methods
        /// <summary>
        /// Runs the selected parts in a fixed order: UI, job server, communication server,
        /// database, MDAC, help, document copies and the conversion tool, then marks the install
        /// complete. A missing component setup program produces a message box and a summary line,
        /// and the remaining parts still run. Exceptions are not caught here; ShowNextPage reports
        /// them.
        /// </summary>
        private void RunInstallations()
        {
            (wizardPages[wizardPages.Count -1] as SummaryPage).ClearSummary();

            if (Common.InstallComponentDatabaseEngine)
            {
                string strFile;

                if (Common.IsVista || (Common.DatabaseEngineType == "SQLEXPRESS"))
                {
                    strFile = "SQLExpressSetup.exe";
                }
                else
                {
                    strFile = "MsdeSetup.exe";
                }
                MessageBox.Show(string.Format(ResourceStrings.LoadString("EI_MSG_SETUP_CANNOT_FIND_FILE"), strFile), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                DisplaySummary(string.Format(ResourceStrings.LoadString("EI_MSG_FILENOTFOUND"), strFile));
            }

            if (Common.InstallComponentUI)
            {
                if (File.Exists(Path.Combine(Common.CurrentApplicationPath, "E3UISetup.exe")))
                {
                    // Runs the UI setup silently into a subfolder of the destination path and
                    // waits for it. The panels page then deletes panel files not in use, and the
                    // server name is stored with authentication mode 1.
                    RunProcAndWaitForExit(Path.Combine(Common.CurrentApplicationPath, "E3UISetup.exe"), "/silent /DIR=\"" + Common.DestinationPath + "\\E3UI\"");
                    (FindWizardPage("PanelsPage") as PanelsPage).DeleteUnusedPanelFiles();
                    WriteRegValues(Common.DestinationServer.FullName, 1);
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_UISUCCESS"));
                }
                else
                {
                    MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_SETUP_CANNOT_FIND_FILE"), "E3UISetup.exe"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DisplaySummary(string.Format(ResourceStrings.LoadString("EI_MSG_FILENOTFOUND"), "E3UISetup.exe"));
                }
            }

            if (Common.InstallComponentJobServer)
            {
                // The service is stopped before its setup program runs. It is started again only
                // after the registry values point it at the destination server.
                if (File.Exists(Path.Combine(Common.CurrentApplicationPath, "E3JobSvr.exe")))
                {
                    //stop the service if it is running
                    bool bServiceExists;
                    bool bIsRunning;

                    CommonUtils.ServiceExists("E3JobServer", out bServiceExists, out bIsRunning);
                    if (bIsRunning)
                    {
                        CommonUtils.StopService("E3JobServer");
                    }
                    RunProcAndWaitForExit(Path.Combine(Common.CurrentApplicationPath, "E3JobSvr.exe"), "/silent /DIR=\"" + Common.DestinationPath + "\\E3JobServer\"");

                    WriteRegValues(Common.DestinationServer.FullName, 1);
                    SetJobServerRegistry(Common.DestinationServer.FullName);

                    //start the service
                    CommonUtils.StartService("E3JobServer");

                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_JOBSUCCESS"));
                }
                else
                {
                    MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_SETUP_CANNOT_FIND_FILE"), "E3JobSvr.exe"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DisplaySummary(string.Format(ResourceStrings.LoadString("EI_MSG_FILENOTFOUND"), "E3JobSvr.exe"));
                }
            }

            if (Common.InstallComponentCommServer)
            {
                if (File.Exists(Path.Combine(Common.CurrentApplicationPath, "E4CommSvr.exe")))
                {
                    // After the silent setup finishes, the panels page removes the unused files it
                    // tracks for this component.
                    RunProcAndWaitForExit(Path.Combine(Common.CurrentApplicationPath, "E4CommSvr.exe"), "/silent /DIR=\"" + Common.DestinationPath + "\\E4CommServer\"");
                    (FindWizardPage("PanelsPage") as PanelsPage).DeleteUnusedDMAPFiles();
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_COMMSUCCESS"));
                }
                else
                {
                    MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_SETUP_CANNOT_FIND_FILE"), "E4CommSvr.exe"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    DisplaySummary(string.Format(ResourceStrings.LoadString("EI_MSG_FILENOTFOUND"), "E4CommSvr.exe"));
                }
            }

            // Database work depends on which databases exist and on the chosen action. With an
            // older ITIED database and no E3 database, Upgrade renames ITIED to ITIED22 and
            // Overwrite detaches ITIED, and either one then leads to a fresh install. If the
            // rename or detach fails, bDatabaseInstall becomes false and no further database step
            // runs.
            if (Common.InstallComponentDatabase != DatabaseAction.DoNothing)
            {
                bool bDatabaseInstall = true;

                if (Common.DatabaseITIEDExists && !Common.DatabaseE3Exists)
                {
                    // We have an older ITIE Database and we want a new E3 Database.
                    if (Common.InstallComponentDatabase == DatabaseAction.OverwriteDatabase)
                    {
                        // Detach the ITIED Database
                        bDatabaseInstall = CommonUtils.DetachDatabase(Common.DestinationServer.FullName, "ITIED");
                    }
                    else if (Common.InstallComponentDatabase == DatabaseAction.UpgradeDatabase)
                    {
                        // Rename ITIED database to ITIED22
                        bDatabaseInstall = RenameDatabase(Common.DestinationServer.FullName, "ITIED", "ITIED22");
                    }
                }
                // An existing E3 database is detached when no ITIED database exists and Overwrite
                // was chosen. A successful detach clears DatabaseE3Exists, which sends the next
                // block down the fresh-install path.
                if (Common.DatabaseE3Exists && bDatabaseInstall && !Common.DatabaseITIEDExists && Common.InstallComponentDatabase == DatabaseAction.OverwriteDatabase)
                {
                    // We have an E3 Database and a request for a new ITIED Database
                    // Detach the E3 Database
                    bDatabaseInstall = CommonUtils.DetachDatabase(Common.DestinationServer.FullName, "E3");
                    Common.DatabaseE3Exists = !bDatabaseInstall;
                }

                if (bDatabaseInstall)
                {
                    // The order matters on a fresh install. The setup program unpacks the database
                    // files, RunDbInstall attaches them, and the user script runs. The version
                    // read from the new database must be in Common.E3VersionInfo before
                    // RunDbUpgradeScripts, which uses it to choose scripts. A failed attach skips
                    // these later steps.
                    if (!Common.DatabaseE3Exists && (Common.InstallComponentDatabase != DatabaseAction.DoNothing))
                    {
                        if (File.Exists(Path.Combine(Common.SourcePath, "E4DatabaseSetup.exe")))
                        {
                            DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_DBBEGIN"));
                            RunProcAndWaitForExit(Path.Combine(Common.SourcePath, "E4DatabaseSetup.exe"), "/silent /DIR=\"" + Common.DestinationPath + "\\Database\"");
                            if (RunDbInstall())
                            {
                                RunDbUserScript();
                                Common.E3VersionInfo = new Version(CommonUtils.GetE3Version(Common.DestinationServer.FullName));
                                RunDbUpgradeScripts();
                                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_DBSUCCESS"));
                            }
                        }
                        else
                        {
                            MessageBox.Show(this, string.Format(ResourceStrings.LoadString("EI_MSG_SETUP_CANNOT_FIND_FILE"), "E4DatabaseSetup.exe"), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                            DisplaySummary(string.Format(ResourceStrings.LoadString("EI_MSG_FILENOTFOUND"), "E4DatabaseSetup.exe"));
                        }

                        // Marks the renamed older database for the conversion tool, which runs
                        // near the end of RunInstallations.
                        if (Common.DatabaseITIEDExists && Common.InstallComponentDatabase == DatabaseAction.UpgradeDatabase)
                        {
                            // We have an older database that can be converted...
                            Common.ShouldRunConversionUtility = true;
                        }

                    }
                    else if (Common.DatabaseE3Exists && (Common.InstallComponentDatabase == DatabaseAction.UpgradeDatabase))
                    {
                        RunUpgradeScripts();
                    }

                }
            }

            // MDAC is considered only when the UI or the job server was selected, and
            // RunMdacInstall still skips it when a recent enough version is recorded.
            if (Common.InstallComponentUI || Common.InstallComponentJobServer)
            {
                RunMdacInstall(false);
            }

            //Install E3 help (PDF & XSLs)
            if (File.Exists(Path.Combine(Common.SourcePath, "E3Help.exe")))
            {
                RunProcAndWaitForExit(Path.Combine(Common.SourcePath, "E3Help.exe"), "/silent /DIR=\"" + Common.DestinationPath + "\\Help\"");
            }

            // Copies .pdf and .xls files from the parent of SourcePath, or from SourcePath itself
            // when it has no parent, as with a drive root.
            string srcPath = Directory.GetParent(Common.SourcePath) != null ? Directory.GetParent(Common.SourcePath).FullName : Common.SourcePath;
            CommonUtils.CopyFiles(srcPath, Common.DestinationPath, "*.pdf", true);
            CommonUtils.CopyFiles(srcPath, Common.DestinationPath, "*.xls", true);

            if (Common.ShouldRunConversionUtility)
            {
                if (File.Exists(Path.Combine(Common.CurrentApplicationPath, "E3Upgrade.exe")))
                {
                    // The arguments name the source and then the target database, each as a server
                    // and a database name; for a server called SRV this gives 'SRV ITIED22 SRV
                    // ITIED'.
                    string szArguments = Common.DestinationServer.FullName + " ITIED22 " + Common.DestinationServer.FullName + " ITIED";
                    RunProcAndWaitForExit(Path.Combine(Common.CurrentApplicationPath, "E3Upgrade.exe"), szArguments);
                }
                else
                {
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_UPGRADEUTILITY_NOTFOUND"));
                }
            }

            // Reached only when no step threw. InstallComplete then lets the window close without
            // the exit question.
            DisplayStatus(ResourceStrings.LoadString("EI_SUMMARY_INSTALL_COMPLETE"));

            Common.InstallComplete = true;
        }

        /// <summary>
        /// Upgrade path for an existing database: the upgrade scripts run between a start line and
        /// a finish line in the summary.
        /// </summary>
        private void RunUpgradeScripts()
        {
            DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_DBBEGIN"));
            RunDbUpgradeScripts();
            DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_DBUPGRADED"));
        }

        /// <summary>
        /// Starts a program and polls every 100 ms, pumping window messages so the form keeps
        /// painting, then returns the exit code. A missing file throws FileNotFoundException before
        /// anything starts, and empty arguments are left unset. On Vista the runas verb asks the
        /// shell to start the program elevated.
        /// </summary>
        private int RunProcAndWaitForExit(string fileName, string arguments)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", fileName);
            }

            CommonUtils.LogSetupMessage(string.Format("Running process... [\'{0}\' {1}]", fileName, arguments));
            Process prc = new Process();
            prc.StartInfo.FileName = fileName;
            if (arguments != null && arguments.Length > 0)
                prc.StartInfo.Arguments = arguments;
            //Enable running as adminnistrator
            if (Common.IsVista)
                prc.StartInfo.Verb = "runas";
            prc.Start();
            while (!prc.WaitForExit(100))
            {
                Application.DoEvents();
            }
            return prc.ExitCode;
        }

        /// <summary>
        /// Checks three installer locations under the source path in a fixed order and returns the
        /// first file that exists: the 2014 folder with its file name, the 2017 folder with its
        /// file name, then the 2014 folder with the x64 file name. When none exists, the outputs
        /// are false and an empty string.
        /// </summary>
        private void DetermineSqlPaths(out string installerFileName, out bool installerExists)
        {
            string path = Path.Combine(Common.SourcePath, Common.GetSqlServerInstallerRelativePath());

            string path1 = Path.Combine(path, Common.GetSqlServer2014InstallerRelativePath());
            string filename = Path.Combine(path1, Common.GetSqlServer2014InstallerFileName());
            if (File.Exists(filename))
            {
                installerExists = true;
                installerFileName = filename;
                return;
            }

            path1 = Path.Combine(path, Common.GetSqlServer2017InstallerRelativePath());
            filename = Path.Combine(path1, Common.GetSqlServer2017InstallerFileName());
            if (File.Exists(filename))
            {
                installerExists = true;
                installerFileName = filename;
                return;
            }

            path1 = Path.Combine(path, Common.GetSqlServer2014InstallerRelativePath());
            filename = Path.Combine(path1, Common.GetSqlServer2014X64InstallerFileName());
            if (File.Exists(filename))
            {
                installerExists = true;
                installerFileName = filename;
                return;
            }

            installerExists = false;
            installerFileName = string.Empty;
        }

        /// <summary>
        /// Takes a version tag from the installer path: a path containing 2014 gives SQL2014, one
        /// containing 2017 gives SQL2017, and any other gives SQLEXPR. Success is judged by DbCheck
        /// finding an instance afterwards, not by the installer's exit code. On failure or a
        /// missing file it sets InstallComplete, so closing does not ask, and returns false.
        /// </summary>
        private bool RunSqlServerInstaller(string path)
        {
            if (File.Exists(path))
            {
                // determine the SQL Server version from the installer path

                string version = "SQLEXPR";
                if (path.Contains("2014"))
                {
                    version = "SQL2014";
                }
                else if (path.Contains("2017"))
                {
                    version = "SQL2017";
                }

                string arguments = Path.Combine(Common.SourcePath, Common.GetSqlServerInstallerParameters(version));
                Cursor.Current = Cursors.WaitCursor;

                RunProcAndWaitForExit(path, arguments);

                Cursor.Current = Cursors.Default;

                // check if SQL Server installed...
                if (DbCheck.CheckInstanceExists())
                {
                    return true;
                }
                else
                {
                    Common.InstallComplete = true;
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED_SQLEXPRESS"));
                }
            }
            else
            {
                Common.InstallComplete = true;
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED_SQLEXPRESS"));
                return false;
            }

            return false;
        }

        /// <summary>
        /// Runs the first matching installer found anywhere under SourcePath, after a Yes, quietly
        /// and without a restart. It returns true only when the installer exits with zero and
        /// CheckForWindowsInstaller31 then passes. A reboot code, another failure, a No or a
        /// missing file sets InstallComplete, adds a summary line and returns false; when the file
        /// is missing, the user may open the download instead.
        /// </summary>
        private bool RunWindowsInstaller31()
        {
            string filename = "";
            string[] files = Directory.GetFiles(Common.SourcePath, "WindowsInstaller-KB893803-v2-x86.exe", SearchOption.AllDirectories);
            if (files != null && files.Length > 0)
            {
                filename = files[0];
            }

            if (File.Exists(filename))
            {
                // Run MSI31 Installer
                if (MessageBox.Show(this, ResourceStrings.LoadString("EI_SUMMARY_MSI31_REQUIRED"), ResourceStrings.LoadString("EI_FRMMAIN_CAP"), MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                {
                    Cursor.Current = Cursors.WaitCursor;
                    int iExitCode = RunProcAndWaitForExit(filename, "/quiet /norestart");
                    Cursor.Current = Cursors.Default;

                    if (iExitCode == ERROR_SUCCESS_REBOOT_REQUIRED || iExitCode == ERROR_SUCCESS_REBOOT_INITIATED)
                    {
                        Common.InstallComplete = true;
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_MSI31_NEEDSREBOOT"));
                        return false;
                    }
                    else if (iExitCode != ERROR_SUCCESS || !CheckForWindowsInstaller31())
                    {
                        Common.InstallComplete = true;
                        DisplaySummary(string.Format(ResourceStrings.LoadString("EI_SUMMARY_MSI31_FAILED"), iExitCode));
                        return false;
                    }

                    return true;
                }
                else
                {
                    Common.InstallComplete = true;
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED_SQLEXPRESS"));
                }
            }
            else
            {
                if (MessageBox.Show(this, ResourceStrings.LoadString("EI_SUMMARY_MSI31_REQUIRED_WEBINSTALL"), ResourceStrings.LoadString("EI_FRMMAIN_CAP"), MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK)
                {
                    Common.InstallComplete = true;
                    Process.Start(@"http://download.microsoft.com/download/1/4/7/147ded26-931c-4daf-9095-ec7baf996f46/WindowsInstaller-KB893803-v2-x86.exe");
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_MSI31_NEEDSREBOOT"));
                }
                else
                {
                    Common.InstallComplete = true;
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED_SQLEXPRESS"));
                }
            }

            return false;
        }

        /// <summary>
        /// Installs only when forced, or when the recorded version is missing or below 2.60: 2.80
        /// skips, while 2.50 or null installs. Returns true only when the installer was started.
        /// When an install is wanted but the file is absent, a summary line is added and false
        /// returned.
        /// </summary>
        private bool RunMdacInstall(bool forceInstall)
        {
            bool bInstall = true;
            if (Common.MdacVersion != null && Common.MdacVersion.CompareTo(new Version(2, 60, 0, 0)) >= 0)
            {
                // MDAC installed
                bInstall = false;
            }
            // run the MDAC installer when forced or when MDAC is not installed
            if ((forceInstall || bInstall) && File.Exists(Path.Combine(Common.SourcePath, "Mdac_typ.exe")))
            {
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_MDACINSTALL"));
                RunProcAndWaitForExit(Path.Combine(Common.SourcePath, "Mdac_typ.exe"), "/q /c:\"dasetup.exe /q /n\"");
                return true;
            }
            else if (forceInstall || bInstall)
            {
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_MDACFILENOTFOUND"));
            }

            return false;
        }

        /// <summary>
        /// Needs a non-empty destination server name. It connects to master with Windows
        /// authentication and succeeds only when AttachDatabase counts zero errors; a failure to
        /// connect throws out of AttachDatabase.
        /// </summary>
        private bool RunDbInstall()
        {
            string serverName = Common.DestinationServer.FullName;
            if (serverName != null && serverName.Length > 0)
            {
                DisplayStatus(ResourceStrings.LoadString("EI_SUMMARY_CONNECTINGTO") + serverName + "...");
                // SQL Server connection string
                string strConn = "Data Source=" + serverName + ";Initial Catalog=MASTER;Integrated Security=SSPI";

                // Now carry out the sp_attachdb operations
                return AttachDatabase(strConn) == 0;
            }
            return false;
        }

        private void RunDbUserScript()
        {
            // Passing false drops the -b option, so errors inside the user script do not fail the
            // call, and its result is not checked here.
            string serverName = Common.DestinationServer.FullName;

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Create the database user account without showing database messages.
            ExecSqlWithOsql(serverName, "ITIED", Path.Combine(path, "ITIEDCreateUser.sql"), false);
        }

        /// <summary>
        /// files holds triples of database name, data file and log file, read with a step of 3: i =
        /// 0 is the E3 triple and i = 3 the ITIED triple. A missing file stops at once with a count
        /// of 1 and leaves later databases unattached. An sp_attach_db error is counted, and the
        /// loop goes on. Returns the number of errors.
        /// </summary>
        private int AttachDatabase(string strConn)
        {
            int errors = 0;
            StringCollection files = new StringCollection();

            string appRoot = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);

            files.Add("E3");
            files.Add(Path.Combine(Common.DestinationPath, "Database\\E3_Data.mdf"));
            files.Add(Path.Combine(Common.DestinationPath, "Database\\E3_Log.ldf"));

            files.Add("ITIED");
            files.Add(Path.Combine(Common.DestinationPath, "Database\\ITIED_Data.mdf"));
            files.Add(Path.Combine(Common.DestinationPath, "Database\\ITIED_Log.ldf"));

            // SQL Server connection string
            using (SqlConnection cnSqlConn = new SqlConnection(strConn))
            {
                // Make sure the connection is made
                cnSqlConn.Open();

                // Prepare to carry out the attach DB stored proc. We'll
                // follow by executing this stored procedure against the
                // SQL Server Instance
                for (int i = 0; i < files.Count; i += 3)
                {
                    SqlCommand cmdSqlCommand = new SqlCommand("sp_attach_db", cnSqlConn);
                    cmdSqlCommand.CommandType = CommandType.StoredProcedure;

                    cmdSqlCommand.Parameters.AddWithValue("@dbname", files[i]);
                    DisplayStatus(ResourceStrings.LoadString("EI_STATUS_ATTACHDB") + files[i]);
                    if (File.Exists(files[i + 1]))
                        cmdSqlCommand.Parameters.AddWithValue("@filename1", files[i + 1]);
                    else
                    {
                        DisplaySummary(string.Format(ResourceStrings.LoadString("EI_SUMMARY_FILE_MISSING"), files[i + 1]));
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED"));
                        DisplayStatus(string.Format(ResourceStrings.LoadString("EI_SUMMARY_FILE_MISSING"), files[i + 1]));
                        errors++;
                        return errors;
                    }

                    if (File.Exists(files[i + 2]))
                        cmdSqlCommand.Parameters.AddWithValue("@filename2", files[i + 2]);
                    else
                    {
                        DisplaySummary(string.Format(ResourceStrings.LoadString("EI_SUMMARY_FILE_MISSING"), files[i + 2]));
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED"));
                        DisplayStatus(string.Format(ResourceStrings.LoadString("EI_SUMMARY_FILE_MISSING"), files[i + 2]));
                        errors++;
                        return errors;
                    }

                    try
                    {
                        // ExecuteReader runs the procedure; closing the reader at once leaves the
                        // connection free for the next command.
                        cmdSqlCommand.ExecuteReader().Close();
                    }
                    catch (Exception ex)
                    {
                        errors++;

                        // sp_attach_db returned some exception...
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_ERR_ATTACHDB") + ex.Message);
                    }
                }

                cnSqlConn.Close();
            }

            if (errors != 0)
            {
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_ERR_DBINSTALL_COMPLETE"));
            }

            return errors;
        }

        /// <summary>
        /// Builds the ordered script list, runs each script with one progress block per script,
        /// asks what to do after failures, then asks for a new operator password. Version checks
        /// add some blocks only for databases older than a threshold: with Common.E3VersionInfo at
        /// 4.2, the 4.1 and 4.2 blocks are left out and the 4.3 block is added, while the other
        /// entries are added every time.
        /// </summary>
        private void RunDbUpgradeScripts()
        {
            string serverName = Common.DestinationServer.FullName;

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            List<SqlScript> scripts = new List<SqlScript>();

            scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIEDCreateUser.sql")));

            scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIED_TableChanges.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_TableChanges.sql")));
            scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIED_StoredProcedures.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_StoredProcedures.sql")));
            scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIED_StoredProceduresRelE3.sql")));

            // New tables and data introduced with V3.4
            if (Common.E3VersionInfo.CompareTo(new Version(4, 1)) < 0)
            {
                scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIED_Upgrade32to34.sql")));
                scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade32to34.sql")));
            }
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade32to34_with_simonxti5.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "SimonXTDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "SimonXTHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "SimonXTi5DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "SimonXTi5HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "OtherSimonXTi5Changes.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Concord4ExpressUpdate.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Concord4ExpressDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Concord4ExpressHierarchyTbl.sql")));

            // New tables and data introduced with V4.2
            if (Common.E3VersionInfo.CompareTo(new Version(4, 2)) < 0)
            {
                scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIED_Upgrade34to41.sql")));
                scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade34to41.sql")));
            }
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade34to41_with_simonxti5.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "ITIED_Upgrade41to42.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade41to42.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "EuroConcordDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "EuroConcordHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "SimonXTEMEADefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "SimonXTEMEAHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "CareGardDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "CareGardHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Simon3xUpdate.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Simon3xDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Simon3xHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "ConcordExpressDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Concord4DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "Concord4HierarchyTbl.sql")));

            // New tables and data introduced with V4.3
            if (Common.E3VersionInfo.CompareTo(new Version(4, 3)) < 0)
            {
                scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_NX_Upgrade34to40.sql")));
                scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_NX_PanelsData_34to40.sql")));
            }
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-10DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-10HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-8V2DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-8V2HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-6V2DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-6V2HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-4V2DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-4V2HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-1048DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-1048HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-1048-R-WDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-1048-R-WHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-848DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-848HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-148EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-148EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-148E-RFDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-148E-RFHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-320DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-320HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-408EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-408EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-416EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-416EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-448EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-448EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-507508DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-507508HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-534EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-534EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-535DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-535HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-540EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-540EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-584DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-584HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-590EDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-590EHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-7002DefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "NX-7002HierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "ITIED_Upgrade42to43.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade42to43.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade43to44.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade44to50.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade53to54.sql")));

            scripts.Add(new SqlScript("E3", Path.Combine(path, "AdvisorOneDefaultValues.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "AdvisorOneHierarchyTbl.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "AdvisorOneJobDetailsOnTemplates.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "E3_Upgrade54to60.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, @"XML\Panels\AdvisorOne\AdvisorOneDefaultValues.xml")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, @"XML\Panels\AdvisorOne\AdvisorOneDownload.xml")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, @"XML\Panels\AdvisorOne\AdvisorOneUpload.xml")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, @"XML\Panels\AdvisorOne\AdvisorOneCustom.xml")));
            
            scripts.Add(new SqlScript("ITIED", Path.Combine(path, "ITIED_SimonXTi5Change.sql")));
            scripts.Add(new SqlScript("E3", Path.Combine(path, "OtherSimonXTi5Changes.sql")));


            (FindWizardPage("SummaryPage") as SummaryPage).ProgressChangeToBlocks(scripts.Count);

            // Any errors in the processing of the scripts...
            bool bErrors = false;

            // The first matching ending decides the route, so the order of tests matters:
            // AdvisorOneDefaultValues.xml matches the general DefaultValues.xml test as a panel
            // before any template test is reached. HierarchyTbl.sql files are bulk loaded only for
            // a local server, since BULK INSERT opens its file path on the server machine; for a
            // remote server they go through osql.
            for (int i = 0; i < scripts.Count; ++i)
            {
                CommonUtils.LogSetupMessage(string.Format("Running sql script [{0}]...", Path.GetFileName(scripts[i].Filename)));

                // ODBCBCP Upgrade
                if (Common.DestinationServer.IsLocal &&
                    scripts[i].Filename.EndsWith("HierarchyTbl.sql", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!ConvertAndExecBcp("tblPropHierarchyLU", serverName, scripts[i].Database, scripts[i].Filename))
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + " " + Path.GetFileName(scripts[i].Filename));
                }
                // DefaultValues.xml contains panel XMLPanel
                else if (scripts[i].Filename.EndsWith("DefaultValues.xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!ExecDefaultValuesInsert(scripts[i], DefaultValueType.Panel))
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + " " + Path.GetFileName(scripts[i].Filename));
                }
                else if (scripts[i].Filename.EndsWith("AdvisorOneUpload.xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!ExecDefaultValuesInsert(scripts[i], DefaultValueType.UploadTemplate))
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + " " + Path.GetFileName(scripts[i].Filename));
                }
                else if (scripts[i].Filename.EndsWith("AdvisorOneDownload.xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!ExecDefaultValuesInsert(scripts[i], DefaultValueType.DownloadTemplate))
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + " " + Path.GetFileName(scripts[i].Filename));
                }
                else if (scripts[i].Filename.EndsWith("AdvisorOneCustom.xml", StringComparison.InvariantCultureIgnoreCase))
                {
                    if (!ExecDefaultValuesInsert(scripts[i], DefaultValueType.CustomTemplate))
                        DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + " " + Path.GetFileName(scripts[i].Filename));
                }
                // run OSQL  
                else if (!ExecSqlWithOsql(serverName, scripts[i].Database, scripts[i].Filename))
                {
                    // Only osql failures set bErrors. Bulk insert and XML failures add a summary
                    // line but never lead to the question below.
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + " " + Path.GetFileName(scripts[i].Filename));
                    // remember that we had some problems
                    bErrors = true;
                }
             
                (FindWizardPage("SummaryPage") as SummaryPage).ProgressPerformStep(); 
            }

            // Yes sets _dbUpdateError, so FormClosing skips its question, then closes the form and
            // skips the password dialog; No continues.
            if (bErrors)
            {
                if( MessageBox.Show(this, ResourceStrings.LoadString("EI_DBUPDATE_FAILED"), Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button1) == DialogResult.Yes)
                {
                    _dbUpdateError = true;
                    Close();
                    return;
                }
            }

            // Ask for a new password for the default operator and store it
            using (changePasswd dlg = new changePasswd())
            {
                // The dialog has this form as owner and stays topmost. The hashed password is
                // written only when the user confirms with OK.
                dlg.Owner = this;
                dlg.TopMost = true;
                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    String passwd = dlg.RetPasswd;
                    ExecSqlPassChange(serverName, "ITIED", passwd);
                }
            }

            CommonUtils.LogSetupMessage("Finished DbUpgrade scripts");

            (FindWizardPage("SummaryPage") as SummaryPage).ProgressChangeToMarquee();
        }

        /// <summary>
        /// Loads the XML file, compresses it and stores the bytes through one statement from
        /// GetCommandText, run against script.Database on the destination server. PanelTypeID is
        /// always 310 here. Returns true after the statement runs. An exception while loading,
        /// connecting or executing adds a summary line and returns false.
        /// </summary>
        private bool ExecDefaultValuesInsert(SqlScript script, DefaultValueType defaultType)
        {
            // SQL Server connection string
            string strConn = "Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Initial Catalog={0};Data Source={1}";
            strConn = string.Format(strConn, script.Database, Common.DestinationServer.FullName);


            String cmdText = GetCommandText(defaultType);

            try
            {
                // load the xml doc
                XmlDocument panelXmlDoc = new XmlDocument();
                panelXmlDoc.Load(script.Filename);

                int panelID = 310;

                // SQL Server connection string
                using (SqlConnection sqlConnection = new SqlConnection(strConn))
                {
                    // Make sure the connection is made
                    sqlConnection.Open();

                    using (SqlCommand cmdInsert = new SqlCommand())
                    {
                        // XmlDocument.Save leaves the stream at its end, so the stream is rewound
                        // before the compressor gets it. ToArray below copies the whole compressed
                        // buffer, whatever its position.
                        MemoryStream stream = new MemoryStream();
                        panelXmlDoc.Save(stream);
                        // compress the xml
                        stream.Seek(0, SeekOrigin.Begin);
                        stream = ZipHelper.Compress(stream);
                       

                        cmdInsert.Connection = sqlConnection;
                        cmdInsert.CommandType = CommandType.Text;
                        cmdInsert.CommandText = cmdText;
                        cmdInsert.Parameters.Add("@PanelOrJobDetails", SqlDbType.Image);
                        cmdInsert.Parameters.Add("@PanelTypeID", SqlDbType.Int);

                        cmdInsert.Parameters[0].Value = stream.ToArray();
                        cmdInsert.Parameters[1].Value = panelID;

                        cmdInsert.ExecuteNonQuery();


                        // Close the connection
                        sqlConnection.Close();

                        return true;

                    }

                }
            }
            catch (Exception ex)
            {
                DisplaySummary(ResourceStrings.LoadString("EI_MSG_UNEXPECTEDERROR") + ex.Message);
                return false;
            }

        }

        /// <summary>
        /// For Panel, the default panel's details are always replaced, and the custom panel's only
        /// while exactly one matching row still has NULL details. For a template, the job whose
        /// template title equals the enum text is filled only while its details are NULL; for
        /// example, CustomTemplate updates the job titled 'Custom'. Any other value returns null.
        /// </summary>
        private string GetCommandText(DefaultValueType defaultType)
        {
            String cmdTextBase = @"IF (SELECT COUNT(*) FROM tblJob WHERE jobDetails is NULL and PKID=(SELECT JobID from tblJobTemplate WHERE PanelTypeID =  @PanelTypeID AND JobTitle='{0}')) = 1" +
                                @" BEGIN UPDATE tblJob SET JobDetails = @PanelOrJobDetails WHERE PKID = (SELECT JobID from tblJobTemplate WHERE PanelTypeID = @PanelTypeID AND JobTitle='{1}')" +
                                @" END ";
            String cmdText = null;

            if (defaultType == DefaultValueType.Panel)
            {
                StringBuilder sb = new StringBuilder();
                sb.Append(@"UPDATE tblPanels SET PanelDetails = @PanelOrJobDetails WHERE PanelID = (SELECT PanelID from tblPanelTemplates WHERE PanelTypeID = @PanelTypeID AND IsDefault = 1 )");
                // set the custom panel details only when they are still NULL
                sb.Append(@"IF (SELECT COUNT(*) FROM tblPanels WHERE PanelDetails is NULL and PanelID = (SELECT PanelID from tblPanelTemplates WHERE PanelTypeID = @PanelTypeID AND IsCustom = 1)) = 1");
                sb.Append(@" BEGIN UPDATE tblPanels SET PanelDetails = @PanelOrJobDetails WHERE PanelID = (SELECT PanelID from tblPanelTemplates WHERE PanelTypeID = @PanelTypeID AND IsCustom = 1)");
                sb.Append(@" END ");

                cmdText = sb.ToString();
            }
            else if (defaultType == DefaultValueType.UploadTemplate)
            {
                cmdText = string.Format(cmdTextBase, StringEnum.GetStringValue(DefaultValueType.UploadTemplate), StringEnum.GetStringValue(DefaultValueType.UploadTemplate));
            }
            else if (defaultType == DefaultValueType.DownloadTemplate)
            {
                cmdText = string.Format(cmdTextBase, StringEnum.GetStringValue(DefaultValueType.DownloadTemplate), StringEnum.GetStringValue(DefaultValueType.DownloadTemplate));
            }
            else if (defaultType == DefaultValueType.CustomTemplate)
            {
                cmdText = string.Format(cmdTextBase, StringEnum.GetStringValue(DefaultValueType.CustomTemplate), StringEnum.GetStringValue(DefaultValueType.CustomTemplate));
            }

            return cmdText;
        }

        /// <summary>
        /// Runs a script with errors reported, which passes osql's -b option.
        /// </summary>
        private bool ExecSqlWithOsql(string sServer, string sDbName, string sqlFile)
        {
            return ExecSqlWithOsql(sServer, sDbName, sqlFile, true);
        }

        /// <summary>
        /// Path to osql.exe, cached for the life of the process and shared by every instance. It is
        /// searched for again only when it is empty or the file no longer exists.
        /// </summary>
        static string osqlPath = "";

        /// <summary>
        /// Finds osql.exe, checks that the script exists, runs it with Windows authentication
        /// against sDbName, and returns true only on exit code zero. It searches under Microsoft
        /// SQL Server in Program Files (the x86 folder for a 64-bit process), recursively, then
        /// each PATH directory, then this executable's folder. A missing script returns false
        /// before anything runs. A missing osql shows an error and returns false.
        /// </summary>
        private bool ExecSqlWithOsql(string sServer, string sDbName, string sqlFile, bool showErrors)
        {
            bool retVal = false;

            // obtain path of this executable
            string sMyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Start time
            DateTime startTime = DateTime.Now;

            Process sqlProc = new Process();

            // do not search for osql.exe if osqlPath is not empty
            if (string.IsNullOrEmpty(osqlPath) || !File.Exists(osqlPath))
            {
                // search for microsoft sql server folders
                if (EnvironmentEx.Is64BitProcess())
                    osqlPath = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolderEx.ProgramFilesX86);
                else
                    osqlPath = EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolderEx.ProgramFiles);

                osqlPath = Path.Combine(osqlPath, "Microsoft SQL Server");
                osqlPath = CommonUtils.SearchForFile(osqlPath, "osql.exe", true);
            }

            // if we did not found in Program Files   
            // search for osql.exe in path directories...
            if (string.IsNullOrEmpty(osqlPath) || !File.Exists(osqlPath))
            {
                // PATH is split on semicolons with empty entries dropped, and the first directory
                // that yields osql.exe ends the loop.
                string[] pathDirs = Environment.GetEnvironmentVariable("PATH").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string dir in pathDirs)
                {
                    osqlPath = CommonUtils.SearchForFile(dir, "osql.exe", false);
                    if(!string.IsNullOrEmpty(osqlPath))
                        break;
                }
            }

            if (string.IsNullOrEmpty(osqlPath) || !File.Exists(osqlPath))
            {
                osqlPath = Path.Combine(sMyPath, "osql.exe");
            }

            if (!File.Exists(sqlFile))
            {
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FILENOTFOUND") + Path.GetFileName(sqlFile));
                return false;
            }

            // See if the file exists...
            if (File.Exists(osqlPath))
            {
                sqlProc.StartInfo.FileName = osqlPath;
                // -E uses Windows authentication, -S names the server, -n drops line numbering
                // from the output, -d selects the database and -i reads the script. -b makes osql
                // exit with an error level when a statement fails; without it a failing statement
                // can still end with exit code zero.
                sqlProc.StartInfo.Arguments = "-E -S \"" + sServer + "\" -b -n -d " + sDbName + " -i \"" + sqlFile + "\"";

                // if showErrors is false, hide all databes messages
                if (!showErrors)
                {
                    sqlProc.StartInfo.Arguments = "-E -S \"" + sServer + "\" -n -d " + sDbName + " -i \"" + sqlFile + "\"";
                }

                sqlProc.StartInfo.CreateNoWindow = true;
                sqlProc.StartInfo.UseShellExecute = false;
                //Enable running as adminnistrator
                if (Common.IsVista)
                    sqlProc.StartInfo.Verb = "runas";
                // output redirect
                sqlProc.StartInfo.RedirectStandardOutput = true;

                // Output is read asynchronously. The buffer is cleared and the handler attached
                // before Start, and BeginOutputReadLine can only be called after Start.
                osql_StdOut = "";
                sqlProc.OutputDataReceived += new DataReceivedEventHandler(osql_OutputDataRecieved);

                // launch sql script execution
                sqlProc.Start();

                sqlProc.BeginOutputReadLine();

                // The timed wait keeps the form responsive. The parameterless WaitForExit that
                // follows also waits for the asynchronous output events to finish, so osql_StdOut
                // is complete before it is shown.
                while (!sqlProc.WaitForExit(100))
                {
                    Application.DoEvents();
                }
                // waits until the redirected output has all been read
                sqlProc.WaitForExit();

                if (sqlProc.ExitCode == 0)
                {
                    retVal = true;
                }
                else
                {
                    // output sql script execution result
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + ": " + Path.GetFileName(sqlFile));
                    DisplaySummary(osql_StdOut);
                }

            }
            else
            {
                MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_ERR_FILENOTFOUND") + "'" + osqlPath + "'", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FILENOTFOUND") + osqlPath);
            }

            TimeSpan ts = DateTime.Now.Subtract(startTime);
            CommonUtils.LogSetupMessage(string.Format("Finished exec sql script: '{0}' [time {1:0.00} sec]", Path.GetFileName(sqlFile), ts.TotalSeconds));
            return retVal;
        }

        /// <summary>
        /// Hashes the new password, keeps at most 26 hex characters, and runs one inline osql
        /// query. The query adds a passDate column to tblOperator when it is missing, then sets
        /// Password and passDate on the row with a fixed user name. A null password is hashed as an
        /// empty string, and the osql lookup reuses the cached osqlPath.
        /// </summary>
        private bool ExecSqlPassChange(string sServer, string sDbName, string passwdParam)
        {
            string passwd = HashString(passwdParam ?? string.Empty);
            // HashString returns 32 characters for the 16 MD5 bytes, so this keeps only the first
            // 26 of them.
            passwd = passwd.Length > 26 ? passwd.Substring(0, 26) : passwd;

            bool retVal = false;

            // obtain path of this executable
            string sMyPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            // Start time
            DateTime startTime = DateTime.Now;

            Process sqlProc = new Process();

            // do not search for osql.exe if osqlPath is not empty
            if (string.IsNullOrEmpty(osqlPath) || !File.Exists(osqlPath))
            {
                // search for microsoft sql server folders
                osqlPath = EnvironmentEx.GetFolderPath((EnvironmentEx.Is64BitProcess()) ? EnvironmentEx.SpecialFolderEx.ProgramFilesX86 : EnvironmentEx.SpecialFolderEx.ProgramFiles);

                osqlPath = Path.Combine(osqlPath, "Microsoft SQL Server");
                osqlPath = CommonUtils.SearchForFile(osqlPath, "osql.exe", true);
            }

            // if we did not found in Program Files   
            // search for osql.exe in path directories...
            if (string.IsNullOrEmpty(osqlPath) || !File.Exists(osqlPath))
            {
                string[] pathDirs = Environment.GetEnvironmentVariable("PATH").Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string dir in pathDirs)
                {
                    osqlPath = CommonUtils.SearchForFile(dir, "osql.exe", false);
                    if (!string.IsNullOrEmpty(osqlPath))
                        break;
                }
            }

            if (string.IsNullOrEmpty(osqlPath) || !File.Exists(osqlPath))
            {
                osqlPath = Path.Combine(sMyPath, "osql.exe");
            }

            // See if the file exists...
            if (File.Exists(osqlPath))
            {
                sqlProc.StartInfo.FileName = osqlPath;
                // -Q runs the quoted text as a single query and exits. -b again turns a failing
                // statement into a non-zero exit code, which decides the return value.
                sqlProc.StartInfo.Arguments = "-E -S \"" + sServer + "\" -b -n -d "
                            + sDbName + " -E -Q \"set IDENTITY_INSERT tblOperator ON IF COL_LENGTH('tblOperator','passDate') IS NULL BEGIN ALTER TABLE tblOperator ADD passDate date NOT NULL DEFAULT CURRENT_TIMESTAMP  END UPDATE tblOperator SET Password='" + passwd + "', passDate = current_timestamp WHERE UserName='iti'  set IDENTITY_INSERT tblOperator Off\"";

                sqlProc.StartInfo.CreateNoWindow = true;
                sqlProc.StartInfo.UseShellExecute = false;
                //Enable running as adminnistrator
                if (Common.IsVista)
                    sqlProc.StartInfo.Verb = "runas";
                // output redirect
                sqlProc.StartInfo.RedirectStandardOutput = true;

                osql_StdOut = "";
                sqlProc.OutputDataReceived += new DataReceivedEventHandler(osql_OutputDataRecieved);

                // launch sql script execution
                sqlProc.Start();

                sqlProc.BeginOutputReadLine();

                while (!sqlProc.WaitForExit(100))
                {
                    Application.DoEvents();
                }
                // waits until the redirected output has all been read
                sqlProc.WaitForExit();

                if (sqlProc.ExitCode == 0)
                {
                    retVal = true;
                }
                else
                {
                    // output sql script execution result
                    DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FAILED") + ": Password update");
                    DisplaySummary(osql_StdOut);
                }

            }
            else
            {
                MessageBox.Show(this, ResourceStrings.LoadString("EI_MSG_ERR_FILENOTFOUND") + "'" + osqlPath + "'", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_FILENOTFOUND") + osqlPath);
            }

            TimeSpan ts = DateTime.Now.Subtract(startTime);
            CommonUtils.LogSetupMessage(string.Format("Finished exec sql script: '{0}' [time {1:0.00} sec]", "Password update", ts.TotalSeconds));
            return retVal;
        }

        /// <summary>
        /// Generates MD5 hash fortext. Returns a text in hex format (in uppercase).
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static string HashString(string text)
        {
            // Each byte becomes two uppercase hex digits: byte 10 gives '0A', and the 16 MD5 bytes
            // give 32 characters.
            StringBuilder sb = new StringBuilder();
            foreach (byte b in GetHash(text))
                sb.Append(b.ToString("X2"));

            return sb.ToString();
        }

        /// <summary>
        /// Generates a hash for the given plain text 
        /// </summary>
        /// <param name="inputString">Text to be hashed</param>
        /// <returns>Hash in raw bytes</returns>
        private static byte[] GetHash(string inputString)
        {
            // Hashes the UTF-8 bytes of the text, so a given string gives the same hash whatever
            // the machine's code page.
            return MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(inputString));
        }

        /// <summary>
        /// Called once for each output line, on a thread other than the form's. The final call with
        /// null Data still appends a newline.
        /// </summary>
        void osql_OutputDataRecieved(object sender, DataReceivedEventArgs e)
        {
            osql_StdOut += e.Data + Environment.NewLine;
        }

        /// <summary>
        /// Writes the text to a temporary file as ASCII, so any character outside ASCII becomes
        /// '?', and runs it as a script with -b. The finally block deletes the file even when osql
        /// fails or throws.
        /// </summary>
        private bool ExecTextWithOsql(string sServer, string sDbName, string text, bool showErrors)
        {
            string file = Path.GetTempFileName();

            try
            {
                using (StreamWriter output = new StreamWriter(file, false, System.Text.Encoding.ASCII))
                {
                    output.WriteLine(text);
                    output.Close();
                }
                
                return ExecSqlWithOsql(sServer, sDbName, file);
            }
            finally
            {
                File.Delete(file);
            }
        }
        /// <summary>
        /// Turns a script of INSERT statements into a comma-separated .bcp file next to it,
        /// replacing any older one, then bulk loads that file into tableName. For example, insert
        /// into t values ('1', 'A') keeps the text after 'values (', drops the final ')', joins the
        /// fields with a comma and removes the quotes, which writes 1,A. The last DELETE FROM line
        /// is kept to run before the load, and other lines are ignored.
        /// </summary>
        private bool ConvertAndExecBcp(string tableName, string sServer, string sDbName, string filename)
        {
            string bcpFilename = Path.ChangeExtension(filename, "bcp");
            if (File.Exists(bcpFilename))
                File.Delete(bcpFilename);

            string deleteSql = "";
            using (StreamWriter output = new StreamWriter(bcpFilename, false, System.Text.Encoding.ASCII))
            using (StreamReader input = File.OpenText(filename))
            {
                string line = input.ReadLine();
                while (line != null)
                {
                    // The DELETE test ignores leading spaces, while the insert test below matches
                    // only at the very start of the line.
                    if (line.Trim().StartsWith("DELETE FROM ", StringComparison.InvariantCultureIgnoreCase))
                        deleteSql = line;

                    if (line.StartsWith("insert into ", StringComparison.InvariantCultureIgnoreCase))
                    {
                        line = line.Substring(line.IndexOf("values (") + 8);
                        if (line.EndsWith(")"))
                            line = line.Substring(0, line.Length - 1);
                        line = line.Replace("', '", ",");
                        line = line.Replace("'", "");
                        output.WriteLine(line);
                    }
                    line = input.ReadLine();
                }
            }

            return ExecWithBcp(deleteSql, tableName, sDbName, sServer, bcpFilename);
        }

        /// <summary>
        /// Builds a two-batch script: USE the database, GO, then BULK INSERT with comma-separated
        /// fields, 1000-row batches, NULLs kept and a table lock. Single quotes in the file path
        /// are doubled inside the string literal, so C:\a'b\x.bcp becomes C:\a''b\x.bcp.
        /// </summary>
        private bool ExecWithBcp(string deleteSql, string tableName, string databaseName, string serverName, string filename)
        {
            string bcpSql = "";
            bcpSql += "USE {0}" + Environment.NewLine;
            bcpSql += "GO" + Environment.NewLine;
            bcpSql += "BULK INSERT {1} ";
            bcpSql += "FROM '{2}' ";
            bcpSql += "WITH ( ";
            bcpSql += "    BATCHSIZE=1000, ";
            bcpSql += "    DATAFILETYPE='char', ";
            bcpSql += "    FIELDTERMINATOR=',', ";
            bcpSql += "    KEEPNULLS, ";
            bcpSql += "    TABLOCK ";
            bcpSql += "    ) ";

            bcpSql = string.Format(bcpSql, databaseName, tableName, (filename ?? string.Empty).Replace("'", "''"));

            // The delete runs first when the source script contained one. Its result is ignored,
            // and only the bulk insert decides the return value.
            if (!string.IsNullOrEmpty(deleteSql))
                ExecTextWithOsql(serverName, databaseName, deleteSql, true);

            return ExecTextWithOsql(serverName, databaseName, bcpSql, true);
        }

        /// <summary>
        /// CreateSubKey opens the key when it exists and creates it otherwise, so repeated installs
        /// overwrite the same two values.
        /// </summary>
        private void WriteRegValues(string sDBServerName, int iSqlAuthMode)
        {
            // Write a bunch of registry values...
            RegistryKey rkITIE = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ITI Enterprise");
            rkITIE.SetValue("DBServerName", sDBServerName);
            rkITIE.SetValue("SQLAuthentication", iSqlAuthMode);
            rkITIE.Close();
        }

        /// <summary>
        /// Writes the server name into the job server key and its Callin and Callout subkeys, the
        /// last under the value name Database1. A successful test connection to ITIED adds a
        /// summary line; a failed one adds nothing.
        /// </summary>
        private void SetJobServerRegistry(string sServerName)
        {
            RegistryKey rkJobServer = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ITI Enterprise\\EDJobServer");
            if (rkJobServer != null)
            {
                rkJobServer.SetValue("DBServerName", sServerName);
            }
            // Add the correct server name so that the E3 Job Server can pull the data.
            rkJobServer = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ITI Enterprise\\EDJobServer\\Callin");
            if (rkJobServer != null)
            {
                rkJobServer.SetValue("DBServerName", sServerName);
            }
            rkJobServer = Registry.LocalMachine.CreateSubKey("SOFTWARE\\ITI Enterprise\\EDJobServer\\Callout");
            if (rkJobServer != null)
            {
                rkJobServer.SetValue("Database1", sServerName);
            }

            if (CommonUtils.CanOpenDBConnection(sServerName, "ITIED", true))
            {
                DisplaySummary(ResourceStrings.LoadString("EI_SUMMARY_ODBC_SUCCESS"));
            }
        }

        /// <summary>
        /// Renames a database by detaching it, renaming its physical files and attaching them under
        /// the new name. It reads the file names from sysfiles through master, releases pooled
        /// connections, looks for a login still using the database, detaches it, renames the files
        /// and attaches them again. Asking to rename master, or any exception, returns false; an
        /// exception also adds summary lines.
        /// </summary>
        private bool RenameDatabase(string serverName, string dbName, string newDbName)
        {
            string user = "";
            SqlConnection cnSql = null;

            try
            {
                // master is refused regardless of letter case or surrounding spaces.
                if (dbName.ToLower().Trim() == "master")
                    return false;

                // the files names are changed. this is necessary as the new database 
                // files cannot have the same name as the old ones

                string strConn = "Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Initial Catalog={0};Data Source=" + serverName;

                NameValueCollection files = new NameValueCollection();

                using (SqlConnection cnSqlConn = new SqlConnection())
                {
                    cnSqlConn.ConnectionString = string.Format(strConn, "master");

                    cnSqlConn.Open();

                    using (SqlCommand cmdSql = new SqlCommand("SELECT * FROM " + dbName + ".dbo.sysfiles", cnSqlConn))
                    {
                        cmdSql.CommandType = CommandType.Text;
                        using (SqlDataReader resultSet = cmdSql.ExecuteReader())
                        {

                            while (resultSet.Read())
                            {
                                // Only rows with a non-null filename are kept, stored under their
                                // trimmed logical name.
                                if (!resultSet.IsDBNull(resultSet.GetOrdinal("filename")))
                                {
                                    files.Add(Convert.ToString(resultSet["name"]).Trim(), Convert.ToString(resultSet["filename"]).Trim());
                                }
                            }
                            resultSet.Close();
                        }
                    }
                    cnSqlConn.Close();
                }

                // there sometimes (ussualy) occurs a problem with detaching the old database - it may be still open
                GC.Collect();
                // Two rounds of collection and short pauses, around clearing the OLE DB object
                // pool, give unused connections a chance to close before the detach.
                Thread.Sleep(100);
                GC.Collect();
                // Mono has no OLE DB and throws NotImplementedException here
                try { System.Data.OleDb.OleDbConnection.ReleaseObjectPool(); } catch (NotImplementedException) { }
                GC.Collect();
                Thread.Sleep(100);
                GC.Collect();

                // SQL Server connection string
                cnSql = new SqlConnection();
                cnSql.ConnectionString = string.Format(strConn, "MASTER");
                cnSql.Open();

                // sp_who lists the sessions. The first one whose dbname matches, ignoring case,
                // supplies the login named if the rename later fails.
                SqlCommand cmd = new SqlCommand("sp_who", cnSql);
                cmd.CommandType = CommandType.StoredProcedure;

                SqlDataReader reader = cmd.ExecuteReader();

                // find if any of user is accesing the database...
                while (reader.Read())
                {
                    string currDB = Convert.ToString(reader["dbname"]);

                    if (currDB.ToLower() == dbName.ToLower())
                    {
                        user = Convert.ToString(reader["loginame"]);
                        break;
                    }
                }
                reader.Close();
                reader = null;
                cmd.Dispose();

                // detach it
                CommonUtils.DetachDatabase(dbName, cnSql);

                // new fileNames
                NameValueCollection filesNew = new NameValueCollection();
                // The old name is replaced inside each file name, case-sensitively, and the file
                // is moved only when its name changed. For example, ITIED_Data.mdf becomes
                // ITIED22_Data.mdf in the same folder, while a file whose name lacks the old name
                // keeps its path.
                for (int i = 0; i < files.Count; i++)
                {
                    string fileNewName = Path.GetFileName(files[i]);
                    fileNewName = fileNewName.Replace(dbName, newDbName);

                    // if file name was changed rename...
                    if (fileNewName.ToLower() != Path.GetFileName(files[i]).ToLower())
                    {
                        string fileNew = Path.GetDirectoryName(files[i]);
                        fileNew = Path.Combine(fileNew, fileNewName);

                        // we should rename the file
                        File.Move(files[i], fileNew);

                        filesNew.Add(files.GetKey(i).Replace(dbName, newDbName), fileNew);
                    }
                    else
                    {
                        filesNew.Add(files.GetKey(i).Replace(dbName, newDbName), files[i]);
                    }

                }

                // and finally attach under the new name
                cmd = new SqlCommand("sp_attach_db", cnSql);
                cmd.CommandType = CommandType.StoredProcedure;

                cmd.Parameters.AddWithValue("@dbname", newDbName);

                // Files are passed as @filename1, @filename2 and so on, in the order sysfiles
                // returned them.
                for (int i = 0; i < filesNew.Count; i++)
                {
                    cmd.Parameters.AddWithValue("@filename" + Convert.ToString(i + 1), filesNew[i]);
                }

                reader = cmd.ExecuteReader();
                reader.Close();
                cmd.Dispose();

                cnSql.Close();

                DisplaySummary(string.Format(ResourceStrings.LoadString("EI_SUMMARY_DBRENAMED"), dbName, newDbName));
                return true;
            }
            catch (Exception ex)
            {
                // The master connection is disposed on failure, and the login is reported only
                // when sp_who had found one.
                cnSql?.Dispose();
                if (user.Length > 0)
                {
                    // log a version of SQLException
                    DisplaySummary(string.Format(ResourceStrings.LoadString("EI_SUMMARY_USER_LOGGED_IN"), user, dbName));
                }

                DisplaySummary(string.Format(ResourceStrings.LoadString("EI_SUMMARY_ERR_RENAME_DB"), dbName, ex.Message));
                return false;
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmMain));
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnCancel = new System.Windows.Forms.Button();
            this.btnBack = new System.Windows.Forms.Button();
            this.btnNext = new System.Windows.Forms.Button();
            this.panel1 = new System.Windows.Forms.Panel();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.pictureBox1.Location = new System.Drawing.Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(164, 314);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnCancel.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnCancel.Location = new System.Drawing.Point(432, 320);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(90, 24);
            this.btnCancel.TabIndex = 6;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // btnBack
            // 
            this.btnBack.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBack.Enabled = false;
            this.btnBack.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnBack.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnBack.Location = new System.Drawing.Point(240, 320);
            this.btnBack.Name = "btnBack";
            this.btnBack.Size = new System.Drawing.Size(90, 24);
            this.btnBack.TabIndex = 4;
            this.btnBack.Click += new System.EventHandler(this.btnBack_Click);
            // 
            // btnNext
            // 
            this.btnNext.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnNext.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnNext.ImeMode = System.Windows.Forms.ImeMode.NoControl;
            this.btnNext.Location = new System.Drawing.Point(336, 320);
            this.btnNext.Name = "btnNext";
            this.btnNext.Size = new System.Drawing.Size(90, 24);
            this.btnNext.TabIndex = 5;
            this.btnNext.Click += new System.EventHandler(this.btnNext_Click);
            // 
            // panel1
            // 
            this.panel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.panel1.Location = new System.Drawing.Point(168, 8);
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size(368, 304);
            this.panel1.TabIndex = 7;
            // 
            // frmMain
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(96F, 96F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi;
            this.ClientSize = new System.Drawing.Size(537, 366);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnBack);
            this.Controls.Add(this.btnNext);
            this.Controls.Add(this.pictureBox1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(540, 400);
            this.Name = "frmMain";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.frmMain_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
