using System;
using System.IO;
using System.Reflection;

using CommonTools;

namespace EnterpriseInstaller
{
    /// <summary>
    /// The state of the wizard, shared by the form, its pages and the helpers
    /// </summary>
    internal static class Common
    {
        #region Paths

        /// <summary>
        /// Folder of the install media: the folder of this executable
        /// </summary>
        public static string SourcePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        /// <summary>
        /// Folder of this executable
        /// </summary>
        public static string CurrentApplicationPath = SourcePath;

        /// <summary>
        /// Folder the components are installed into
        /// </summary>
        public static string DestinationPath = Path.GetFullPath(Path.Combine(EnvironmentEx.GetFolderPath(EnvironmentEx.SpecialFolderEx.ProgramFiles), "ITI Enterprise"));

        #endregion

        #region Wizard state

        public static int CurrentPage = 0;
        public static bool InstallComplete = false;

        /// <summary>
        /// Components of a silent install, from the command line (e.g. UI_CS)
        /// </summary>
        public static string CommandLineComponents = string.Empty;

        public static DatabaseAction InstallComponentDatabase = DatabaseAction.DoNothing;
        public static bool InstallComponentDatabaseEngine = false;
        public static bool InstallComponentUI = false;
        public static bool InstallComponentCommServer = false;
        public static bool InstallComponentJobServer = false;
        public static bool ShouldRunConversionUtility = false;

        #endregion

        #region Database state

        public static bool DatabaseE3Exists = false;
        public static bool DatabaseITIEDExists = false;
        public static string DatabaseEngineType = "SQLEXPRESS";

        /// <summary>
        /// The server that gets the databases
        /// </summary>
        public static ServerInfo DestinationServer = new ServerInfo();

        /// <summary>
        /// The SQL Server instance found on this computer
        /// </summary>
        public static ServerInfo LocalServer = new ServerInfo();

        /// <summary>
        /// Version of the existing E3 database
        /// </summary>
        public static Version E3VersionInfo = new Version(0, 0);

        public static bool IsServerSysAdmin = false;
        public static bool IsServerDbCreator = false;
        public static bool IsDatabaseDbOwner = false;
        public static bool IsServerSecurityAdmin = false;

        /// <summary>
        /// Service names of SQL Server: the default instance's, and the part before '$' of a named instance's
        /// </summary>
        public static string[] PossibleSqlServiceNames = { "MSSQLSERVER", "MSSQL" };

        #endregion

        #region System information

        public static Version InternetExplorerVersion = null;
        public static Version MdacVersion = null;

        /// <summary>
        /// True on Windows Vista or later
        /// </summary>
        public static bool IsVista
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major >= 6; }
        }

        #endregion

        #region SQL Server installers

        public static string GetSqlServerInstallerRelativePath()
        {
            return "SQLServer";
        }

        public static string GetSqlServer2014InstallerRelativePath()
        {
            return "2014";
        }

        public static string GetSqlServer2017InstallerRelativePath()
        {
            return "2017";
        }

        public static string GetSqlServer2014InstallerFileName()
        {
            return "SQLEXPR_x86_ENU.exe";
        }

        public static string GetSqlServer2014X64InstallerFileName()
        {
            return "SQLEXPR_x64_ENU.exe";
        }

        public static string GetSqlServer2017InstallerFileName()
        {
            return "SQLEXPR_x64_ENU.exe";
        }

        /// <summary>
        /// Quiet-install switches of the SQL Server installer, installing the instance E3
        /// </summary>
        /// <param name="version">SQLEXPR, SQL2014 or SQL2017</param>
        public static string GetSqlServerInstallerParameters(string version)
        {
            string parameters = "/QS /ACTION=Install /FEATURES=SQLENGINE /INSTANCENAME=E3 /SQLSYSADMINACCOUNTS=\"BUILTIN\\ADMINISTRATORS\" /TCPENABLED=1 /IACCEPTSQLSERVERLICENSETERMS";
            if (version == "SQL2014" || version == "SQL2017")
            {
                parameters += " /UPDATEENABLED=0";
            }
            return parameters;
        }

        #endregion
    }
}
