using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32;
using Xunit;

namespace EnterpriseInstaller.Tests
{
    /// <summary>
    /// The database jobs, against the SQL Server stand-in
    /// </summary>
    public class DatabaseTests : InstallerTest
    {
        /// <summary>
        /// Registry key under HKEY_LOCAL_MACHINE that the wizard reads and writes; InstallerTest
        /// deletes this same tree before every test.
        /// </summary>
        private const string ProductKey = "SOFTWARE\\ITI Enterprise";
        /// <summary>
        /// One empty &lt;name&gt;HierarchyTbl.sql is written for each entry, so the files exist but
        /// do nothing, except SimonXT, which is given content afterwards.
        /// </summary>
        private static readonly string[] Hierarchies =
        {
            "SimonXT", "SimonXTi5", "Concord4Express", "EuroConcord", "SimonXTEMEA", "CareGard", "Simon3x", "Concord4", "NX-10", "NX-8V2",
            "NX-6V2", "NX-4V2", "NX-1048", "NX-1048-R-W", "NX-848", "NX-148E", "NX-148E-RF", "NX-320", "NX-408E", "NX-416E", "NX-448E",
            "NX-507508", "NX-534E", "NX-535", "NX-540E", "NX-584", "NX-590E", "NX-7002", "AdvisorOne"
        };
        /// <summary>
        /// Destination\Database: the folder the fake E4DatabaseSetup.exe copies into, and where
        /// loose data files are put before the wizard starts.
        /// </summary>
        private readonly string database;

        /// <summary>
        /// The media: the scripts beside the program (some of them, one failing), and a database setup
        /// program that lays down the data files of version 4.1
        /// </summary>
        public DatabaseTests()
        {
            foreach (string name in Hierarchies)
            {
                File.WriteAllText(Path.Combine(Machine.Bin, name + "HierarchyTbl.sql"), "");
            }
            File.WriteAllText(Path.Combine(Machine.Bin, "SimonXTHierarchyTbl.sql"), "DELETE FROM tblPropHierarchyLU WHERE ID = '7'\r\ninsert into tblPropHierarchyLU values ('7', 'Zone', '1')\r\n");
            File.WriteAllText(Path.Combine(Machine.Bin, "ITIEDCreateUser.sql"), "PRINT 'user'\r\nGO\r\n");
            // Inserts the row that the new-database test counts, expecting exactly one.
            File.WriteAllText(Path.Combine(Machine.Bin, "E3_TableChanges.sql"), "INSERT INTO tblPropHierarchyLU VALUES ('1', 'E3_TableChanges', NULL)\r\nGO\r\n");
            // tblMissing is never created by MakeDatabaseFiles, so this batch fails, and the
            // new-database test expects EI_DBUPDATE_FAILED and a failed summary line naming this
            // file.
            File.WriteAllText(Path.Combine(Machine.Bin, "E3_StoredProcedures.sql"), "SELECT * FROM tblMissing\r\nGO\r\n");
            // The new-database test later unzips tblPanels.PanelDetails and looks for
            // "AdvisorOne", the name this file carries.
            Directory.CreateDirectory(Path.Combine(Machine.Bin, "XML/Panels/AdvisorOne"));
            File.WriteAllText(Path.Combine(Machine.Bin, "XML/Panels/AdvisorOne/AdvisorOneDefaultValues.xml"), "<Panel Name=\"AdvisorOne\" />");

            // A sibling of the media folder, so the template files are not among the media the
            // wizard reads.
            string templates = Path.Combine(Media, "../templates");
            MakeDatabaseFiles(templates, "4.1.0.0");
            // The Setup script sets dir from its second argument with /DIR= stripped and
            // backslashes made slashes. For example, "/DIR=" + Destination + "\Database" becomes
            // Destination/Database; mkdir -p creates it if it is missing before the copy.
            Setup("E4DatabaseSetup.exe", "mkdir -p \"$dir\" && cp \"" + templates + "\"/* \"$dir/\"");
            database = Path.Combine(Destination, "Database");
        }

        /// <summary>
        /// Goes through the pages on this computer's instance, the given choice of the upgrade page,
        /// the database alone as component, then installs
        /// </summary>
        private void InstallDatabase(frmMain form, string upgradeChoice)
        {
            // The first two pages; for the clicks, the current page's button is found anywhere
            // among the form's controls.
            Click(form, "btnNext");
            Click(form, "btnNext");
            // Without a choice the upgrade page is taken as not shown, and no extra Next is
            // clicked.
            if (upgradeChoice != null)
            {
                Find<RadioButton>(form, upgradeChoice).Checked = true;
                Click(form, "btnNext");
            }
            // The chained assignment clears all three other components, leaving the database as
            // the only one installed.
            Find<CheckBox>(form, "chkUI").Checked = Find<CheckBox>(form, "chkJobServer").Checked = Find<CheckBox>(form, "chkCommServer").Checked = false;
            Click(form, "btnNext");
            Click(form, "btnNext");
        }

        [Fact]
        public void Start_AttachesLooseDatabaseFilesAndMovesDatabasesToTheLocalInstance()
        {
            // Loose files, not attached: the wizard's start alone has to attach them.
            MakeDatabaseFiles(database, "4.1.0.0");
            StartWizard();
            Assert.Equal(".\\E3", CommonUtils.GetRegistryValue(Registry.LocalMachine, ProductKey, "DBServerName", ""));
            Assert.True(CommonUtils.CanOpenDBConnection(".\\E3", "ITIED", false));

            // With "(local)" recorded, the second start has to rewrite both this value and the job
            // server's Callout value to the local instance.
            Registry.LocalMachine.CreateSubKey(ProductKey).SetValue("DBServerName", "(local)");
            Registry.LocalMachine.CreateSubKey(ProductKey + "\\EDJobServer\\Callout").SetValue("Database1", "(local)");
            StartWizard();
            Assert.Equal(".\\E3", CommonUtils.GetRegistryValue(Registry.LocalMachine, ProductKey, "DBServerName", ""));
            Assert.Equal(".\\E3", CommonUtils.GetRegistryValue(Registry.LocalMachine, ProductKey + "\\EDJobServer\\Callout", "Database1", ""));
            Assert.True(CommonUtils.CanOpenDBConnection(".\\E3", "E3", false));
        }

        [Fact]
        public void Start_WithoutDatabaseFiles_RemovesTheOldRegistryKey()
        {
            // No data files exist and this host cannot be reached, so the start removes the whole
            // key.
            Registry.LocalMachine.CreateSubKey(ProductKey).SetValue("DBServerName", "nohost.invalid");
            StartWizard();
            Assert.Null(Registry.LocalMachine.OpenSubKey(ProductKey));
        }

        [Fact]
        public void ServerPage_FindsTheDatabasesTheRolesAndTheVersion()
        {
            // The version written here is what E3VersionInfo is expected to report, read from
            // tblPreferencesLU.DBVersion.
            MakeDatabaseFiles(database, "4.3.1.0");
            Attach("E3", Path.Combine(database, "E3_Data.mdf"));
            Attach("ITIED", Path.Combine(database, "ITIED_Data.mdf"));
            DatabasePage page = new DatabasePage();
            Find<RadioButton>(page, "rbRemote").Checked = true;
            Find<TextBox>(page, "txtServer").Text = "(local)";

            Assert.True(page.ValidatePage());
            // "(local)" typed as the remote server resolves to ".".
            Assert.Equal(".", Common.DestinationServer.FullName);
            Assert.True(Common.DatabaseE3Exists && Common.DatabaseITIEDExists && Common.IsServerSysAdmin);
            Assert.Equal(new Version(4, 3, 1, 0), Common.E3VersionInfo);
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        [Fact]
        public void DatabaseExists_OnAServerOlderThan2008OrThatCannotBeOpened_AsksTwiceThenDetaches()
        {
            MakeDatabaseFiles(database, "4.1.0.0");
            Attach("E3", Path.Combine(database, "E3_Data.mdf"));
            CommonUtils.StopService("MSSQL$E3");
            setenv("SQLSTUB_VERSION", "9.00.5000.00", 1);
            Machine.StartSqlServer();
            try
            {
                // Both questions are answered Yes; the second message must be the data-loss
                // warning for E3.
                using (Dialogs dialogs = new Dialogs(DialogResult.Yes, DialogResult.Yes))
                {
                    Assert.False(CommonUtils.DatabaseExists(".", "E3", false));
                    Assert.Equal(2, dialogs.Shown.Count);
                    Assert.Equal(string.Format(Text("EI_MSG_DATALOST"), "E3"), dialogs.Shown[1]);
                }
                // The first call detached E3, so a second call finds nothing and shows no dialog.
                Assert.False(CommonUtils.DatabaseExists(".", "E3", false));
            }
            finally
            {
                CommonUtils.StopService("MSSQL$E3");
                // Restores the version the other tests run with, even if an assertion above
                // failed.
                setenv("SQLSTUB_VERSION", "15.0.2000.5", 1);
                Machine.StartSqlServer();
            }

            Attach("E3", Path.Combine(database, "E3_Data.mdf"));
            // The data file is overwritten with text that is no SQLite file, so the attached
            // database cannot be opened.
            File.WriteAllText(Path.Combine(database, "E3_Data.mdf"), "damaged");
            using (Dialogs dialogs = new Dialogs(DialogResult.Yes, DialogResult.Yes))
            {
                Assert.False(CommonUtils.DatabaseExists(".", "E3", false));
                Assert.Equal(new[] { string.Format(Text("EI_MSG_DATABASE_PROB_DETECTED_PRE"), "E3") + Environment.NewLine + Environment.NewLine + Text("EI_MSG_DATABASE_PROB_DETECTED_SUF2"), string.Format(Text("EI_MSG_DATALOST"), "E3") }, dialogs.Shown);
            }
            Assert.False(CommonUtils.DatabaseExists(".", "E3", false));
        }

        [Fact]
        public void NewDatabase_AttachesRunsTheScriptsAndStoresThePassword()
        {
            // Dialogs types its default Password "secret" into the password dialog; the hash
            // stored at the end is checked against that value.
            using (Dialogs dialogs = new Dialogs(DialogResult.No))
            {
                // The database goes to another server than the local instance
                frmMain form = StartWizard();
                Find<RadioButton>(form, "rbRemote").Checked = true;
                Find<TextBox>(form, "txtServer").Text = "(local)";
                Click(form, "btnNext");
                Common.LocalServer.SetServerInfo(".\\OTHER");
                Find<CheckBox>(form, "chkUI").Checked = Find<CheckBox>(form, "chkJobServer").Checked = Find<CheckBox>(form, "chkCommServer").Checked = false;
                Click(form, "btnNext");
                Click(form, "btnNext");

                // Only the database setup ran, once, with the destination's Database folder as
                // /DIR.
                Assert.Equal(new[] { "E4DatabaseSetup.exe /silent /DIR=" + Destination + "\\Database" }, Ran);
                string e3 = Path.Combine(database, "E3_Data.mdf");
                Assert.Equal("Zone", Sql(e3, "SELECT Name FROM tblPropHierarchyLU WHERE ID = '7'"));
                Assert.Equal(1L, Sql(e3, "SELECT COUNT(*) FROM tblPropHierarchyLU WHERE Name = 'E3_TableChanges'"));
                using (GZipStream zip = new GZipStream(new MemoryStream((byte[])Sql(e3, "SELECT PanelDetails FROM tblPanels")), CompressionMode.Decompress))
                {
                    Assert.Contains("AdvisorOne", new StreamReader(zip).ReadToEnd());
                }
                string itied = Path.Combine(database, "ITIED_Data.mdf");
                // The stored password is the first 26 characters of the hash of "secret".
                Assert.Equal(frmMain.HashString("secret").Substring(0, 26), Sql(itied, "SELECT Password FROM tblOperator WHERE UserName = 'iti'"));
                Assert.NotNull(Sql(itied, "SELECT passDate FROM tblOperator"));

                Assert.Equal(new[] { Text("EI_DBUPDATE_FAILED") }, dialogs.Shown);
                Assert.Contains(Text("EI_SUMMARY_FAILED") + ": E3_StoredProcedures.sql", Summary(form));
                Assert.Contains(Text("EI_SUMMARY_DBSUCCESS"), Summary(form));
                Assert.Equal(new Version(4, 1, 0, 0), Common.E3VersionInfo);
            }
        }

        [Fact]
        public void Upgrade_RunsTheScriptsThatTheVersionFoundCalls()
        {
            // Data files at 4.1 are attached, so only the scripts for that version's upgrade step
            // run.
            MakeDatabaseFiles(database, "4.1.0.0");
            Attach("E3", Path.Combine(database, "E3_Data.mdf"));
            Attach("ITIED", Path.Combine(database, "ITIED_Data.mdf"));
            using (new Dialogs(DialogResult.No))
            {
                frmMain form = StartWizard();
                InstallDatabase(form, "rbUpgrade");

                string log = File.ReadAllText(Path.Combine(Media, "EnterpriseInstaller.log"));
                Assert.Contains("[ITIED_Upgrade34to41.sql]", log);
                Assert.DoesNotContain("[ITIED_Upgrade32to34.sql]", log);
                Assert.Contains(Text("EI_SUMMARY_DBUPGRADED"), Summary(form));
                // An upgrade runs scripts only: no setup program is started.
                Assert.Empty(Ran);
            }
        }

        [Fact]
        public void OldItiedDatabase_UpgradeRenamesItInstallsTheNewOneAndRunsTheConversion()
        {
            // Only ITIED is attached, at 3.0, from a folder of its own.
            string old = Path.Combine(Media, "old");
            MakeDatabaseFiles(old, "3.0.0.0");
            Attach("ITIED", Path.Combine(old, "ITIED_Data.mdf"));
            // A fake upgrade program that only records its name and arguments.
            Setup("E3Upgrade.exe");
            using (new Dialogs(DialogResult.No))
            {
                frmMain form = StartWizard();
                InstallDatabase(form, "rbUpgrade");
                // The old database is renamed ITIED22, data file included, in its own folder,
                // before the new one is installed.
                Assert.Contains(string.Format(Text("EI_SUMMARY_DBRENAMED"), "ITIED", "ITIED22"), Summary(form));
                Assert.True(CommonUtils.CanOpenDBConnection(".", "ITIED22", false));
                Assert.True(File.Exists(Path.Combine(old, "ITIED22_Data.mdf")));
                // The database setup runs before the conversion, which gets server, ITIED22,
                // server and ITIED.
                Assert.Equal("E4DatabaseSetup.exe /silent /DIR=" + Destination + "\\Database", Ran[0]);
                // Mono takes the backslash of the unquoted server name for an escape
                Assert.Matches("^E3Upgrade.exe \\S+ ITIED22 \\S+ ITIED$", Ran[1]);
            }
        }

        [Fact]
        public void Overwrite_DetachesTheOldDatabaseAndInstallsTheNewOne()
        {
            // Each pass has only one old database attached, first ITIED and then E3.
            foreach (string old in new[] { "ITIED", "E3" })
            {
                MakeDatabaseFiles(Path.Combine(Media, old), "3.0.0.0");
                Attach(old, Path.Combine(Media, old, old + "_Data.mdf"));
                // Clears the record of the previous pass so Ran holds this pass's lines only.
                File.Delete(Log);
                using (new Dialogs(DialogResult.Yes, DialogResult.No))
                {
                    frmMain form = StartWizard();
                    InstallDatabase(form, "rbOverwrite");

                    Assert.Equal(new[] { "E4DatabaseSetup.exe /silent /DIR=" + Destination + "\\Database" }, Ran);
                    Assert.Contains(Text("EI_SUMMARY_DBSUCCESS"), Summary(form));
                    Assert.Equal(new Version(4, 1, 0, 0), Common.E3VersionInfo);
                }
                // Detaches both names and resets Common's state and paths as the base constructor
                // does, so the next pass starts from a bare server.
                CommonUtils.DetachDatabase(".", "E3");
                CommonUtils.DetachDatabase(".", "ITIED");
                typeof(Common).TypeInitializer.Invoke(null, null);
                Common.SourcePath = Common.CurrentApplicationPath = Media;
                Common.DestinationPath = Destination;
            }
        }

        [Fact]
        public void JobServer_ServiceIsStoppedForItsSetupAndStartedAfter()
        {
            // exec replaces the shell under the same pid, so jobserver.pid holds the pid of the
            // sleeping process the service runs.
            File.WriteAllText(Path.Combine(Media, "jobserver.sh"), "echo $$ > \"" + Media + "/jobserver.pid\"\nexec sleep 300\n");
            Registry.LocalMachine.CreateSubKey("SYSTEM\\CurrentControlSet\\Services\\E3JobServer").SetValue("ImagePath", "/bin/sh \"" + Media + "/jobserver.sh\"");
            Assert.True(CommonUtils.StartService("E3JobServer"));
            // While it runs, the fake setup logs "running" if /proc shows that pid in state R or
            // S, else "stopped".
            Setup("E3JobSvr.exe", "grep -qs '^State:.*[RS]' /proc/$(cat \"" + Media + "/jobserver.pid\")/status && echo running >> \"" + Log + "\" || echo stopped >> \"" + Log + "\"");
            try
            {
                using (new Dialogs())
                {
                    frmMain form = StartWizard();
                    Click(form, "btnNext");
                    Click(form, "btnNext");
                    // Leaves the job server as the only component.
                    Find<CheckBox>(form, "chkDatabase").Checked = Find<CheckBox>(form, "chkUI").Checked = Find<CheckBox>(form, "chkCommServer").Checked = false;
                    Click(form, "btnNext");
                    Click(form, "btnNext");

                    // "stopped" shows the service was down while its setup ran; the check below
                    // shows it was started again afterwards.
                    Assert.Equal(new[] { "E3JobSvr.exe /silent /DIR=" + Destination + "\\E3JobServer", "stopped" }, Ran);
                    bool exists, running;
                    Assert.True(CommonUtils.ServiceExists("E3JobServer", out exists, out running) && running);
                    Assert.Equal(".\\E3", CommonUtils.GetRegistryValue(Registry.LocalMachine, ProductKey + "\\EDJobServer\\Callin", "DBServerName", ""));
                    Assert.Contains(Text("EI_SUMMARY_JOBSUCCESS"), Summary(form));
                    Assert.DoesNotContain(Text("EI_SUMMARY_ODBC_SUCCESS"), Summary(form));
                }
            }
            finally
            {
                // Stops the sleeping service process even when an assertion failed.
                CommonUtils.StopService("E3JobServer");
            }
        }
    }
}
