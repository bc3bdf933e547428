using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;

using Microsoft.Win32;

namespace EnterpriseInstaller
{
    /// <summary>
    /// Prepares the databases before the first page: finds the local SQL Server instance and
    /// moves or attaches the database files of an earlier installation to it
    /// </summary>
    internal static class DbCheck
    {
        public enum EDbPreparationResult
        {
            Succeed,
            SqlInstallationIsRequired,
            DbFilesMustBeMoved,
            DbFilesExistWithoutAttaching,
            AttachingToNewEngineSucceed,
            NothingToPrepare,
            AttachingFailed
        }

        #region Constants

        private const string RegistryKeyName = "SOFTWARE\\ITI Enterprise";
        private static readonly string[] DatabaseNames = { "E3", "ITIED" };

        #endregion

        #region Detection

        /// <summary>
        /// Finds a local SQL Server instance; when found it becomes Common.LocalServer
        /// </summary>
        /// <returns>true if an instance answers</returns>
        public static bool CheckInstanceExists()
        {
            string instance;
            if (!CommonUtils.DBServerExists(out instance))
            {
                return false;
            }

            Common.LocalServer.SetServerInfo(string.IsNullOrEmpty(instance) ? "." : ".\\" + instance);
            return true;
        }

        /// <summary>
        /// Determines if the data and log files of both databases are in the destination folder
        /// </summary>
        public static bool CheckIfDbFilesExist()
        {
            foreach (string file in GetDbFiles())
            {
                if (!File.Exists(file))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Determines what must be done with the databases of an earlier installation
        /// </summary>
        public static EDbPreparationResult RunDbDetection()
        {
            string registeredServer = GetRegisteredServer();
            if (registeredServer.Length > 0 && CommonUtils.CanOpenDBConnection(registeredServer, "E3", false))
            {
                return EDbPreparationResult.Succeed;
            }

            if (!CheckInstanceExists())
            {
                return EDbPreparationResult.SqlInstallationIsRequired;
            }

            if (CheckIfDbFilesExist())
            {
                return registeredServer.Length > 0 ? EDbPreparationResult.DbFilesMustBeMoved : EDbPreparationResult.DbFilesExistWithoutAttaching;
            }

            return EDbPreparationResult.NothingToPrepare;
        }

        /// <summary>
        /// Fills Common.DatabaseE3Exists, Common.DatabaseITIEDExists and Common.E3VersionInfo
        /// from the destination server
        /// </summary>
        public static void CheckDatabases()
        {
            string server = Common.DestinationServer.FullName;
            Common.DatabaseE3Exists = CommonUtils.DatabaseExists(server, "E3", false);
            Common.DatabaseITIEDExists = CommonUtils.DatabaseExists(server, "ITIED", false);

            Version version;
            if (!Common.DatabaseE3Exists || !Version.TryParse(CommonUtils.GetE3Version(server), out version))
            {
                version = new Version(0, 0);
            }
            Common.E3VersionInfo = version;
        }

        #endregion

        #region Moving and attaching

        /// <summary>
        /// Detaches the databases from the registered server and attaches their files to the
        /// local instance, unless that is the registered server
        /// </summary>
        /// <param name="error">the error message on failure</param>
        /// <param name="newEngine">the local instance when the databases moved, else empty</param>
        public static EDbPreparationResult DetachFromPreviousDbAndAttachToNewDb(ref string error, ref string newEngine)
        {
            try
            {
                if (!CheckInstanceExists())
                {
                    error = ResourceStrings.LoadString("EI_MSG_NO_LOCAL_INSTANCE");
                    return EDbPreparationResult.AttachingFailed;
                }

                ServerInfo registeredServer = new ServerInfo();
                registeredServer.SetServerInfo(GetRegisteredServer());
                if (string.Equals(registeredServer.FullName, Common.LocalServer.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    newEngine = string.Empty;
                    return EDbPreparationResult.AttachingToNewEngineSucceed;
                }

                foreach (string database in DatabaseNames)
                {
                    if (registeredServer.FullName.Length > 0 && CommonUtils.CanOpenDBConnection(registeredServer.FullName, database, false))
                    {
                        CommonUtils.DetachDatabase(registeredServer.FullName, database);
                    }
                }
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return EDbPreparationResult.AttachingFailed;
            }

            return RunDbAttachingFiles(ref error, ref newEngine);
        }

        /// <summary>
        /// Attaches the database files of the destination folder to the local instance
        /// </summary>
        /// <param name="error">the error message on failure</param>
        /// <param name="newEngine">the local instance on success</param>
        public static EDbPreparationResult RunDbAttachingFiles(ref string error, ref string newEngine)
        {
            try
            {
                if (!CheckInstanceExists())
                {
                    error = ResourceStrings.LoadString("EI_MSG_NO_LOCAL_INSTANCE");
                    return EDbPreparationResult.AttachingFailed;
                }

                string[] files = GetDbFiles();
                using (SqlConnection conn = new SqlConnection("Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Initial Catalog=master;Data Source=" + Common.LocalServer.FullName))
                {
                    conn.Open();
                    for (int i = 0; i < DatabaseNames.Length; i++)
                    {
                        SqlCommand cmd = new SqlCommand("sp_attach_db", conn);
                        cmd.CommandType = CommandType.StoredProcedure;
                        cmd.Parameters.AddWithValue("@dbname", DatabaseNames[i]);
                        cmd.Parameters.AddWithValue("@filename1", files[2 * i]);
                        cmd.Parameters.AddWithValue("@filename2", files[2 * i + 1]);
                        cmd.ExecuteNonQuery();
                    }
                }

                newEngine = Common.LocalServer.FullName;
                return EDbPreparationResult.AttachingToNewEngineSucceed;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return EDbPreparationResult.AttachingFailed;
            }
        }

        /// <summary>
        /// Points the registered server and the job server's keys at the new engine
        /// </summary>
        public static void ChangeRegistryKeys(string newEngine)
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(RegistryKeyName);
            key.SetValue("DBServerName", newEngine);
            key.Close();

            SetRegistryValueIfKeyExists(RegistryKeyName + "\\EDJobServer", "DBServerName", newEngine);
            SetRegistryValueIfKeyExists(RegistryKeyName + "\\EDJobServer\\Callin", "DBServerName", newEngine);
            SetRegistryValueIfKeyExists(RegistryKeyName + "\\EDJobServer\\Callout", "Database1", newEngine);
        }

        #endregion

        #region Helpers

        private static string GetRegisteredServer()
        {
            return Convert.ToString(CommonUtils.GetRegistryValue(Registry.LocalMachine, RegistryKeyName, "DBServerName", ""));
        }

        /// <summary>
        /// The data and log files of E3 and ITIED, in the order of DatabaseNames
        /// </summary>
        private static string[] GetDbFiles()
        {
            string folder = Path.Combine(Common.DestinationPath, "Database");
            return new string[]
            {
                Path.Combine(folder, "E3_Data.mdf"), Path.Combine(folder, "E3_Log.ldf"),
                Path.Combine(folder, "ITIED_Data.mdf"), Path.Combine(folder, "ITIED_Log.ldf")
            };
        }

        private static void SetRegistryValueIfKeyExists(string keyName, string valueName, string value)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(keyName, true);
            if (key != null)
            {
                key.SetValue(valueName, value);
                key.Close();
            }
        }

        #endregion
    }
}
