using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;

using Microsoft.Win32;
using Mono.Data.Sqlite;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EnterpriseInstaller.Tests
{
    /// <summary>
    /// The machine of the tests: a registry of their own, and the SQL Server stand-in registered
    /// as the service MSSQL$E3 and running, as the start command has it
    /// </summary>
    public sealed class Machine : IDisposable
    {
        public static readonly string Bin = Path.GetDirectoryName(typeof(Machine).Assembly.Location);
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "EnterpriseInstallerTests");

        public Machine()
        {
            if (Directory.Exists(Root))
            {
                Directory.Delete(Root, true);
            }
            Directory.CreateDirectory(Root);
            File.WriteAllText(Path.Combine(Root, "ntlm_user"), ":" + Environment.UserName + ":x\n");
            // Set in the process's own environment: the login (GSSAPI) and every process started read it there
            setenv("NTLM_USER_FILE", Path.Combine(Root, "ntlm_user"), 1);
            setenv("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"), 1);
            setenv("SQLSTUB_MASTER", Path.Combine(Root, "master.db"), 1);
            StartSqlServer();
        }

        [DllImport("libc")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Registers the SQL Server stand-in as the service MSSQL$E3 and starts it
        /// </summary>
        public static void StartSqlServer()
        {
            Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, "SqlServer.exe") + "\" --register E3") { UseShellExecute = false }).WaitForExit();
            // Pooled connections to a server stopped before are gone
            System.Data.SqlClient.SqlConnection.ClearAllPools();
        }

        public void Dispose()
        {
            CommonUtils.StopService("MSSQL$E3");
            Directory.Delete(Root, true);
        }
    }

    [CollectionDefinition("Machine")]
    public class MachineCollection : ICollectionFixture<Machine>
    {
    }

    /// <summary>
    /// A test of its own: the program's state as at its start, no databases attached, and folders
    /// for the install media and the destination
    /// </summary>
    [Collection("Machine")]
    public abstract class InstallerTest : IDisposable
    {
        protected readonly string Media;
        protected readonly string Destination;
        protected readonly string Log;
        private readonly List<Form> forms = new List<Form>();

        protected InstallerTest()
        {
            typeof(Common).TypeInitializer.Invoke(null, null);
            typeof(DatabasePage).TypeInitializer.Invoke(null, null);
            typeof(UpgradePage).TypeInitializer.Invoke(null, null);
            Registry.LocalMachine.DeleteSubKeyTree("SOFTWARE\\ITI Enterprise", false);
            foreach (string database in new[] { "E3", "ITIED", "ITIED22" })
            {
                try
                {
                    CommonUtils.DetachDatabase(".", database);
                }
                catch
                {
                }
            }

            string folder = Path.Combine(Machine.Root, Guid.NewGuid().ToString("N"));
            Media = Path.Combine(folder, "media");
            Destination = Path.Combine(folder, "dest");
            Log = Path.Combine(folder, "ran.log");
            Directory.CreateDirectory(Media);
            Common.SourcePath = Common.CurrentApplicationPath = Media;
            Common.DestinationPath = Destination;
        }

        public void Dispose()
        {
            foreach (Form form in forms)
            {
                form.Dispose();
            }
        }

        #region Media

        /// <summary>
        /// Writes a setup program of the media: a script that records its name and arguments, then runs the given lines
        /// </summary>
        protected void Setup(string name, string lines = "")
        {
            string path = Path.Combine(Media, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\necho \"$(basename \"$0\") $*\" >> \"" + Log + "\"\ndir=$(echo \"${2#/DIR=}\" | tr '\\\\' /)\n" + lines + "\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>
        /// The lines the setup programs recorded
        /// </summary>
        protected string[] Ran
        {
            get { return File.Exists(Log) ? File.ReadAllLines(Log) : new string[0]; }
        }

        /// <summary>
        /// Makes the data files of E3 (at the given version) and ITIED in the folder
        /// </summary>
        protected static void MakeDatabaseFiles(string folder, string version)
        {
            Directory.CreateDirectory(folder);
            Sql(Path.Combine(folder, "E3_Data.mdf"),
                "CREATE TABLE tblPreferencesLU (DBVersion TEXT); INSERT INTO tblPreferencesLU VALUES ('" + version + "');" +
                "CREATE TABLE tblPropHierarchyLU (ID TEXT, Name TEXT, Parent TEXT);" +
                "CREATE TABLE tblPanelTemplates (PanelID INTEGER, PanelTypeID INTEGER, IsDefault INTEGER, IsCustom INTEGER); INSERT INTO tblPanelTemplates VALUES (1, 310, 1, 0);" +
                "CREATE TABLE tblPanels (PanelID INTEGER, PanelDetails BLOB); INSERT INTO tblPanels VALUES (1, NULL);" +
                "CREATE TABLE tblJobTemplate (JobID INTEGER, PanelTypeID INTEGER, JobTitle TEXT); CREATE TABLE tblJob (PKID INTEGER, JobDetails BLOB);");
            Sql(Path.Combine(folder, "ITIED_Data.mdf"), "CREATE TABLE tblOperator (UserName TEXT, Password TEXT); INSERT INTO tblOperator VALUES ('iti', '');");
            File.WriteAllText(Path.Combine(folder, "E3_Log.ldf"), "");
            File.WriteAllText(Path.Combine(folder, "ITIED_Log.ldf"), "");
        }

        /// <summary>
        /// Runs SQL on a SQLite file and returns the first value
        /// </summary>
        protected static object Sql(string file, string sql)
        {
            using (SqliteConnection connection = new SqliteConnection("Data Source=" + file))
            {
                connection.Open();
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    return command.ExecuteScalar();
                }
            }
        }

        /// <summary>
        /// Attaches a database file to the stand-in, as an earlier installation left it
        /// </summary>
        protected static void Attach(string database, string dataFile)
        {
            using (var connection = new System.Data.SqlClient.SqlConnection("Integrated Security=SSPI;Pooling=false;Initial Catalog=master;Data Source=."))
            {
                connection.Open();
                var command = new System.Data.SqlClient.SqlCommand("sp_attach_db", connection) { CommandType = System.Data.CommandType.StoredProcedure };
                command.Parameters.AddWithValue("@dbname", database);
                command.Parameters.AddWithValue("@filename1", dataFile);
                command.ExecuteNonQuery();
            }
        }

        #endregion

        #region The wizard

        /// <summary>
        /// Starts the wizard as Program.Main does, without its message loop
        /// </summary>
        protected frmMain StartWizard()
        {
            frmMain form = new frmMain();
            forms.Add(form);
            return form;
        }

        protected static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true)[0];
        }

        protected static void Click(Control parent, string button)
        {
            Find<Button>(parent, button).PerformClick();
        }

        /// <summary>
        /// The lines of the summary list
        /// </summary>
        protected static List<string> Summary(frmMain form)
        {
            List<string> lines = new List<string>();
            foreach (object item in Find<ListBox>(form, "lstSummary").Items)
            {
                lines.Add(item.ToString());
            }
            return lines;
        }

        protected static string Text(string key)
        {
            return ResourceStrings.LoadString(key);
        }

        #endregion
    }

    /// <summary>
    /// Answers the message boxes (questions with the given answers in turn, the others with OK)
    /// and the password dialog while a test runs, and records the messages shown
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<string> Shown = new List<string>();
        public string Password = "secret";
        private readonly Queue<DialogResult> answers;
        private readonly HashSet<Form> answered = new HashSet<Form>();
        private readonly Timer timer = new Timer { Interval = 50 };

        public Dialogs(params DialogResult[] answers)
        {
            this.answers = new Queue<DialogResult>(answers);
            timer.Tick += Answer;
            timer.Start();
        }

        private void Answer(object sender, EventArgs e)
        {
            foreach (Form form in new ArrayList(Application.OpenForms))
            {
                if (!form.Visible || !answered.Add(form))
                {
                    continue;
                }
                if (form.GetType().Name == "MessageBoxForm")
                {
                    const BindingFlags field = BindingFlags.NonPublic | BindingFlags.Instance;
                    Shown.Add((string)form.GetType().GetField("msgbox_text", field).GetValue(form));
                    bool question = (MessageBoxButtons)form.GetType().GetField("msgbox_buttons", field).GetValue(form) != MessageBoxButtons.OK;
                    form.DialogResult = question ? answers.Dequeue() : DialogResult.OK;
                }
                else if (form is changePasswd)
                {
                    form.Controls.Find("txtPasswd", true)[0].Text = Password;
                    form.Controls.Find("txtConfirm", true)[0].Text = Password;
                    ((Button)form.Controls.Find("btnOK", true)[0]).PerformClick();
                }
                else
                {
                    answered.Remove(form);
                }
            }
        }

        public void Dispose()
        {
            timer.Dispose();
        }
    }
}
