/*
 * Drives the installer wizard end to end: each test stages setup programs or folders, starts the
 * wizard or builds single pages, clicks buttons, and then checks the commands recorded in Ran, the
 * message texts captured by Dialogs, the summary text and the resulting files and registry values.
 * Some tests change machine-wide state (a Windows service, registry keys,
 * Common.CommandLineComponents) before StartWizard, and the expected dialogs and commands follow
 * from that setup.
 */
using System.IO;
using System.Windows.Forms;

using Microsoft.Win32;
using Xunit;

namespace EnterpriseInstaller.Tests
{
    /// <summary>
    /// The wizard: start, silent mode, the pages and the install of the components
    /// </summary>
    public class WizardTests : InstallerTest
    {
        [Fact]
        public void Start_WithoutSqlServer_RunsItsInstallerAndReportsThatNoInstanceAppeared()
        {
            // Stopping the service and deleting its registry key leaves the machine with no E3
            // instance for the wizard to find.
            Setup("SQLServer/2014/SQLEXPR_x86_ENU.exe");
            CommonUtils.StopService("MSSQL$E3");
            Registry.LocalMachine.DeleteSubKeyTree("SYSTEM\\CurrentControlSet\\Services\\MSSQL$E3");
            try
            {
                // Two dialogs are expected: the prompt that SQL Server is required, answered with
                // Yes, then the message that its install is not complete.
                using (Dialogs dialogs = new Dialogs(DialogResult.Yes))
                {
                    frmMain form = StartWizard();

                    Assert.Equal(new[] { Text("EI_SUMMARY_SQLSERVER_REQUIRED"), Text("EI_MSG_SQL_SERVER_INSTALLATION_ISNOTCOMPLETE") }, dialogs.Shown);
                    // The expected command is the installer name, a space and the SQL2014
                    // parameters with every double quote removed.
                    Assert.Equal(new[] { "SQLEXPR_x86_ENU.exe " + Common.GetSqlServerInstallerParameters("SQL2014").Replace("\"", "") }, Ran);
                    Assert.Contains(Text("EI_SUMMARY_FAILED_SQLEXPRESS"), Summary(form));
                }
            }
            finally
            {
                // Runs in finally so later tests find SQL Server running even when an assertion
                // above fails.
                Machine.StartSqlServer();
            }
        }

        [Fact]
        public void SilentMode_InstallsUserInterfaceAndCommServerThenShowsClose()
        {
            Setup("E3UISetup.exe");
            Setup("E4CommSvr.exe");
            // Selecting components on the command line runs the wizard without page navigation, as
            // the test name's silent mode.
            Common.CommandLineComponents = "UI_CS";

            using (new Dialogs())
            {
                frmMain form = StartWizard();

                // Each setup program gets /silent and a /DIR under Destination named for its
                // component, in this order.
                Assert.Equal(new[] { "E3UISetup.exe /silent /DIR=" + Destination + "\\E3UI", "E4CommSvr.exe /silent /DIR=" + Destination + "\\E4CommServer" }, Ran);
                Assert.Contains(Text("EI_SUMMARY_UISUCCESS"), Summary(form));
                Assert.Contains(Text("EI_SUMMARY_COMMSUCCESS"), Summary(form));
                Assert.Equal(Text("EI_BTN_CLOSE"), Find<Button>(form, "btnCancel").Text);
                // After the install the Cancel button reads Close, stays enabled, and
                // Common.InstallComplete is set.
                Assert.True(Find<Button>(form, "btnCancel").Enabled && Common.InstallComplete);
            }
        }

        [Fact]
        public void Wizard_NextSkipsHiddenPagesBackReturnsAndLeavingAsks()
        {
            // The two No answers serve the Cancel click and the form close, so leaving is refused
            // both times.
            using (Dialogs dialogs = new Dialogs(DialogResult.No, DialogResult.No))
            {
                frmMain form = StartWizard();
                Click(form, "btnNext");
                Assert.Equal(1, Common.CurrentPage);
                Assert.Equal("E3", Find<TextBox>(form, "txtInstance").Text);

                Click(form, "btnNext");
                // Next from page 1 lands on page 3, skipping page 2, and the destination server
                // becomes "." plus the instance name E3.
                Assert.Equal(3, Common.CurrentPage);
                Assert.Equal(".\\E3", Common.DestinationServer.FullName);

                Click(form, "btnBack");
                // Back from page 3 also skips page 2.
                Assert.Equal(1, Common.CurrentPage);

                Click(form, "btnCancel");
                form.Close();
                Assert.Equal(new[] { Text("EI_MSG_INSTALLATION_ISNOTCOMPLETE"), Text("EI_MSG_INSTALLATION_ISNOTCOMPLETE") }, dialogs.Shown);
                // Because both prompts were answered No, the form is still shown after Close.
                Assert.True(form.Visible);
            }
        }

        [Fact]
        public void Pages_KeepThePageWithAMessage_ForAnEmptyOrUnreachableServerAndAnEmptyFolder()
        {
            DatabasePage databasePage = new DatabasePage();
            ComponentsPage componentsPage = new ComponentsPage();
            // Choosing the remote option makes the server text box part of validation.
            Find<RadioButton>(databasePage, "rbRemote").Checked = true;

            using (Dialogs dialogs = new Dialogs())
            {
                Assert.False(databasePage.ValidatePage());
                Find<TextBox>(databasePage, "txtServer").Text = "nohost.invalid";
                // A host under the reserved .invalid domain never resolves, so this second check
                // fails as unreachable rather than empty.
                Assert.False(databasePage.ValidatePage());
                // The components page fails because its folder box is empty, giving the third
                // expected message.
                Assert.False(componentsPage.ValidatePage());

                Assert.Equal(new[] { Text("EI_MSG_SERVER_EMPTY"), string.Format(Text("EI_MSG_SERVER_UNREACHABLE"), "nohost.invalid"), Text("EI_MSG_FOLDER_EMPTY") }, dialogs.Shown);
            }
        }

        [Fact]
        public void Install_RunsTheSetupProgramsDeletesUncheckedPanelsAndShowsEachStep()
        {
            // The extra script makes each staged program create a Keep and a Drop folder in its
            // install directory.
            Setup("E3UISetup.exe", "mkdir -p \"$dir/Panels/Keep\" \"$dir/Panels/Drop\"");
            Setup("E4CommSvr.exe", "mkdir -p \"$dir/DMAP/Keep\" \"$dir/DMAP/Drop\"");
            Setup("E3Help.exe");
            Directory.CreateDirectory(Path.Combine(Media, "XML/Panels/Keep"));
            Directory.CreateDirectory(Path.Combine(Media, "XML/Panels/Drop"));
            // Manual.pdf sits one level above Media and is expected at the root of Destination.
            File.WriteAllText(Path.Combine(Media, "../Manual.pdf"), "pdf");

            using (Dialogs dialogs = new Dialogs())
            {
                frmMain form = StartWizard();
                Click(form, "btnNext");
                Click(form, "btnNext");
                Find<CheckBox>(form, "chkDatabase").Checked = false;
                Click(form, "btnNext");
                CheckedListBox panels = Find<CheckedListBox>(form, "lstPanels");
                // Unchecking Drop means both the E3UI Panels/Drop and E4CommServer DMAP/Drop
                // folders must be gone after install, while Keep stays.
                panels.SetItemChecked(panels.Items.IndexOf("Drop"), false);
                Click(form, "btnNext");
                Click(form, "btnNext");

                Assert.Equal(new[]
                {
                    "E3UISetup.exe /silent /DIR=" + Destination + "\\E3UI",
                    "E4CommSvr.exe /silent /DIR=" + Destination + "\\E4CommServer",
                    "E3Help.exe /silent /DIR=" + Destination + "\\Help"
                }, Ran);
                Assert.True(Directory.Exists(Path.Combine(Destination, "E3UI/Panels/Keep")) && Directory.Exists(Path.Combine(Destination, "E4CommServer/DMAP/Keep")));
                Assert.False(Directory.Exists(Path.Combine(Destination, "E3UI/Panels/Drop")) || Directory.Exists(Path.Combine(Destination, "E4CommServer/DMAP/Drop")));
                Assert.True(File.Exists(Path.Combine(Destination, "Manual.pdf")));
                // The database server value is still written even though the database component
                // was unchecked.
                Assert.Equal(".\\E3", CommonUtils.GetRegistryValue(Registry.LocalMachine, "SOFTWARE\\ITI Enterprise", "DBServerName", ""));
                // E3JobSvr.exe was never staged, so exactly one dialog and a summary line report
                // it missing, yet the status still reads complete.
                Assert.Equal(new[] { string.Format(Text("EI_MSG_SETUP_CANNOT_FIND_FILE"), "E3JobSvr.exe") }, dialogs.Shown);
                Assert.Contains(string.Format(Text("EI_MSG_FILENOTFOUND"), "E3JobSvr.exe"), Summary(form));
                Assert.Equal(Text("EI_SUMMARY_INSTALL_COMPLETE"), Find<Label>(form, "lblStatus").Text);
            }
        }
    }
}
