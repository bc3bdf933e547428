using System;
using System.IO;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Data;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading;
using System.Text.RegularExpressions;

namespace EnterpriseInstaller
{
    internal class CommonUtils
    {
        public static bool SourceFileExists(string filename)
        {
            return File.Exists(Path.Combine(Common.SourcePath, filename));
        }

        #region Database Methods

        /// <summary>
        /// Determines if a SQL Server instance exists and is available to connect to
        /// </summary>
        /// <param name="instance">The SQL Server instance name</param>
        public static bool DBServerExists(out string instance)
        {
            string[] instanceNames = Common.PossibleSqlServiceNames;
            instance = string.Empty;

            ServiceController[] services = System.ServiceProcess.ServiceController.GetServices();
            bool foundInstance = false;
            foreach (ServiceController s in services)
            {
                if (s != null)
                {
                    var serviceName = s.ServiceName;

                    // Named instances register their service as "<service>$<instance>", so group 1
                    // is compared with the known service names and group 2 becomes the instance
                    // used in the ".\instance" data source.
                    var regex = Regex.Match(serviceName, @"(\w+)\$(\w+)");
                    // Reset on every service so an instance name from an earlier, non-matching
                    // service is never carried into the default-instance path.
                    instance = string.Empty;
                    // We have a named instance of SQL Server. i.e. MSSql$E3
                    if (regex.Success)
                    {
                        serviceName = regex.Groups[1].Value;
                        instance = regex.Groups[2].Value;
                    }

                    if (instanceNames.Contains(serviceName))
                    {
                        // Possible instance of SQL Server found
                        // Try to start the service
                        try
                        {
                            // Start is requested without waiting for Running; if the service is
                            // still starting, the 10 second connect timeout below is the only
                            // grace period, and a failed connect just moves on to the next
                            // service.
                            if (s.Status == ServiceControllerStatus.Stopped)
                            {
                                // Start the service
                                s.Start();
                            }

                            if (string.IsNullOrEmpty(instance))// Default (unnamed) instance
                            {
                                foundInstance = CanOpenDBConnection(".", "master", false);
                            }
                            else
                            {
                                foundInstance = CanOpenDBConnection(@".\" + instance, "master", false);
                            }

                            if (foundInstance)
                            {
                                // Stop at the first reachable instance so the out parameter keeps
                                // that instance's name; later iterations would overwrite it.
                                break;
                            }
                        }
                        catch // just continue
                        {
                        }
                    }
                }
            }

            if (foundInstance)
            {
                return true;
            }

            try // Last attempt just try connecting to the default instance,
            {
                // Reached when no listed service answered; instance is cleared so that it names the
                // default instance tried here, not whatever the last service iteration left.
                instance = string.Empty;
                return CanOpenDBConnection(".", "master", false);
            }
            catch // Default instance not found.
            {
            }
            return false;
        }

        /// <summary>
        /// Determines if a connection can be opened to a database on a server running SQL 2008 or greater
        /// </summary>
        /// <param name="serverName">server name</param>
        /// <param name="databaseName">database name</param>
        /// <param name="useSqlAuthentication">If true will try to login with sql authentication (E3User). This assumes
        /// the user id and password haven't been changed!</param>
        /// <returns>true or false</returns>
        public static bool CanOpenDBConnection(string serverName, string databaseName, bool useSqlAuthentication)
        {
            var retCode = false;

            var conn = new SqlConnection();
            // Decrypted on every call, even with integrated security where it goes unused, so a
            // failure here throws out of this method instead of returning false.
            var pw = EncryptFile.GetDecryptedText(EncryptFile.EncryptedDbPassword);
            try
            {
                if (useSqlAuthentication)
                {
                    conn.ConnectionString = string.Format("Persist Security Info=True;Pooling=false;User ID=E3User;Password={0};Initial Catalog=", pw) +
                                            databaseName + ";Data Source=" + serverName;
                }
                else
                {
                    // Pooling is off so each probe opens a real connection and a failed or
                    // detached database is not masked by a pooled one.
                    conn.ConnectionString = "Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Connect Timeout=10;" +
                                            "Initial Catalog=" + databaseName + ";Data Source=" + serverName;
                }

                // Any failure to open, or a server older than 2008, ends up as false; exceptions
                // never leave this method.
                conn.Open();

                retCode = CheckSql2008Version(conn);

                conn.Close();
                conn.Dispose();
                conn = null;
            }
            catch
            {
                // Do nothing
            }

            return retCode;
        }

         /// <summary>
        /// Check to see if we are dealing with SQL 2008R2 or greater
        /// </summary>
        private static bool CheckSql2008Version(SqlConnection conn)
        {
            try
            {
                var cmd = conn.CreateCommand();

                cmd.CommandText = "select left(cast(serverproperty('productversion') as varchar), 4)";

                var result = cmd.ExecuteScalar()?.ToString();

                if (!string.IsNullOrEmpty(result) && result.Length >= 2)
                {
                    // The first four characters of productversion hold a two-digit major plus
                    // separator, e.g. "10.5" or "15.0" gives 10 and 15, both passing; a one-digit
                    // major such as "9.00" has '0' at index 2 and fails the check. A result of
                    // exactly two characters makes result[2] throw, which the catch turns into
                    // false.
                    if (result[2] == '.' || result[2] == ',')
                    {
                        result = result.Substring(0, 2);

                        // Major version 10 or greater is required; the parse cannot fail here
                        // because index 2 was a separator, though non-digit leading characters
                        // would throw into the catch.
                        return int.Parse(result) >= 10;
                    }
                }
            }
            catch
            {

            }

            return false;
        }
        /// <summary>
        /// Determines if a database exists on a server
        /// </summary>
        /// <param name="serverName">server name</param>
        /// <param name="databaseName">database name</param>
        /// <param name="useSqlAuthentication">If true will try to login with sql authentication (E3User). This assumes
        /// the user id and password haven't been changed!</param>
        /// <returns>true or false</returns>
        public static bool DatabaseExists(string serverName,
                                          string databaseName,
                                          bool useSqlAuthentication)
        {
            var pw = EncryptFile.GetDecryptedText(EncryptFile.EncryptedDbPassword);

            bool retCode = false;

            SqlConnection sqlConn = new SqlConnection();

            // Role flags are cleared first so that on any failure below they read false instead of
            // holding results from an earlier call.
            Common.IsServerSysAdmin = false;
            Common.IsServerDbCreator = false;
            Common.IsDatabaseDbOwner = false;
            Common.IsServerSecurityAdmin = false;

            try
            {
                if (useSqlAuthentication)
                {
                    sqlConn.ConnectionString = string.Format("Persist Security Info=True;Pooling=false;User ID=E3User;Password={0};Initial Catalog=master;Data Source=", pw) + serverName;
                }
                else
                {
                    sqlConn.ConnectionString = "Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Initial Catalog=master;Data Source=" + serverName;
                }

                sqlConn.Open();

                // get a few things here...
                SqlCommand sqlCmd = new SqlCommand();
                sqlCmd.Connection = sqlConn;
                sqlCmd.CommandText = "SELECT * FROM master.dbo.sysdatabases WHERE name=@name ORDER BY name";
                // A null name is sent as an empty string, which matches no database, so the method
                // then reports false.
                sqlCmd.Parameters.AddWithValue("@name", databaseName ?? string.Empty);

                sqlCmd.CommandType = CommandType.Text;
                SqlDataReader reader = sqlCmd.ExecuteReader();
                if (reader.HasRows)
                {
                    retCode = true;
                }

                reader.Close();

                //
                // at this point, we know this database already exists.
                // check to see if it's been detached, but left in place.
                // One that can't be opened keeps the master connection for the role query below,
                // and the check after it offers to detach it.
                //
                if (retCode == true && CanOpenDBConnection(serverName, databaseName, useSqlAuthentication))
                {
                    // The old command is dropped because its connection string is about to change;
                    // a command bound to the reopened connection is built below.
                    sqlCmd = null;
                    sqlConn.Close();
                    if (useSqlAuthentication)
                    {
                        sqlConn.ConnectionString = string.Format("Persist Security Info=True;Pooling=false;User ID=E3User;Password={0};Initial Catalog={1};Data Source={2}", pw, databaseName, serverName);
                    }
                    else
                    {
                        sqlConn.ConnectionString = string.Format("Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Initial Catalog={0};Data Source={1}", databaseName, serverName);
                    }

                    sqlConn.Open();


                    sqlCmd = new SqlCommand();
                    sqlCmd.Connection = sqlConn;
                }


                sqlCmd.CommandText = "select is_srvrolemember('sysadmin'), is_srvrolemember('dbcreator'), is_member('db_owner'), is_srvrolemember('securityadmin')";

                SqlDataAdapter da = new SqlDataAdapter(sqlCmd);
                DataSet ds = new DataSet();
                da.Fill(ds);
                if (ds != null && ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
                {
                    if (Convert.ToInt32(ds.Tables[0].Rows[0][0]) == 1)
                    {
                        Common.IsServerSysAdmin = true;
                    }
                    if (Convert.ToInt32(ds.Tables[0].Rows[0][1]) == 1)
                    {
                        Common.IsServerDbCreator = true;
                    }
                    if (Convert.ToInt32(ds.Tables[0].Rows[0][2]) == 1)
                    {
                        Common.IsDatabaseDbOwner = true;
                    }
                    if (Convert.ToInt32(ds.Tables[0].Rows[0][3]) == 1)
                    {
                        Common.IsServerSecurityAdmin = true;
                    }
                }

                sqlConn.Close();
                sqlConn.Dispose();
                sqlConn = null;

                //
                // following check added for testing that a connection can 
                // be opened to a database containing E3 data.
                //
                if (retCode && !CanOpenDBConnection(serverName, databaseName, useSqlAuthentication))
                {
                    if (MessageBox.Show(string.Format(ResourceStrings.LoadString("EI_MSG_DATABASE_PROB_DETECTED_PRE"), databaseName) + Environment.NewLine +
                                        Environment.NewLine + ResourceStrings.LoadString("EI_MSG_DATABASE_PROB_DETECTED_SUF2"),
                                        Application.ProductName, MessageBoxButtons.YesNo, MessageBoxIcon.Stop) == DialogResult.Yes)
                    {
                        // Need to warn user that database (and data) will be lost...
                        DialogResult res = MessageBox.Show(string.Format(ResourceStrings.LoadString("EI_MSG_DATALOST"), databaseName),
                                                           Application.ProductName,
                                                           MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                        // Only after both confirmations is the database detached and reported as
                        // missing, letting setup go on as for a fresh install.
                        if( res == DialogResult.Yes )
                        {
                            //
                            // attempt to "detach" DB. if this fails, we'll attempt it later
                            // in a call to sp_dropdevice. if that fails, we'll let the error
                            // appear then
                            //
                            try
                            {
                                DetachDatabase(serverName, databaseName);
                            }
                            catch
                            {
                                // ignore exceptions at this time.
                            }
                            // Set to false even when the detach failed, so the caller proceeds as
                            // if no database existed.
                            retCode = false;
                        }
		            }
                }
            }
            catch (Exception e)
            {
                // Any error leaves retCode as set so far and the role flags as found so far, after
                // the user sees the message; a connection still held is released.
                sqlConn?.Dispose();
                MessageBox.Show(e.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }

            Trace.WriteLine(string.Format("Database '{0}' {1} exist on server '{2}'", databaseName, retCode ? "does" : "does NOT", serverName));
            // The user named is E3User under SQL authentication, otherwise the Windows user
            // running setup.
            Trace.WriteLine(string.Format("User '{0}' {1} a member of the SysAdmin role on server '{2}'", useSqlAuthentication ? "E3User" : Environment.UserName, Common.IsServerSysAdmin ? "is" : "is NOT", serverName));

            return retCode;
        }

        /// <summary>
        /// Gets the verion of E3 (located in the tblPreferencesLU.DBVersion field) for an existing E3 database
        /// </summary>
        /// <param name="server">Server name</param>
        /// <returns>Version string (ie. 9.6.0.10)</returns>
        public static string GetE3Version(string server)
        {
            string retCode = "";
            SqlConnection conn = null;
            try
            {
                // The database name E3 is fixed and only integrated security is used, regardless
                // of how DatabaseExists connected.
                conn = new SqlConnection("Integrated Security=SSPI;Persist Security Info=False;Pooling=false;Initial Catalog=E3;Data Source=" + server);
                conn.Open();
                SqlCommand sqlCmd = new SqlCommand("SELECT DBVersion FROM tblPreferencesLU", conn);
                sqlCmd.CommandType = CommandType.Text;
                SqlDataReader reader = sqlCmd.ExecuteReader();
                // Only the first row is read; an empty table returns an empty string without
                // showing an error.
                if (reader.Read())
                {
                    retCode = Convert.ToString(reader["DBVersion"]);
                }

                reader.Close();
                reader = null;
                sqlCmd.Dispose();
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            catch (Exception e)
            {
                conn?.Dispose();
                MessageBox.Show(Form.ActiveForm, ResourceStrings.LoadString("EI_MSG_ERRREADING_DBVERSION") + e.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Stop);
                retCode = "";
            }
            Trace.WriteLine(string.Format("GetE3Version()  found version '{0}' on server '{1}'", retCode, server));
            return retCode;
        }

        /// <summary>
        /// Detach the specified database
        /// </summary>
        /// <param name="dbName">database to detach</param>
        /// <param name="connection">SqlConnection to the database</param>
        /// <returns>true if successfula and false if not</returns>
        public static bool DetachDatabase(string dbName, SqlConnection connection)
        {
            SqlCommand sqlCommand = new SqlCommand("sp_detach_db", connection);
            sqlCommand.CommandType = CommandType.StoredProcedure;
            sqlCommand.Parameters.AddWithValue("@dbname", dbName);
            SqlDataReader dr = sqlCommand.ExecuteReader();
            dr.Close();
            return true;
        }


        /// <summary>
        /// connect to the server and detach the specified database
        /// </summary>
        /// <param name="serverName">server to connect to</param>
        /// <param name="dbName">database to detach</param>
        /// <returns>True for success and false if not</returns>
        public static bool DetachDatabase(string serverName, string dbName)
        {
            // Refuses to detach master, compared case-insensitively. Any other failure throws to
            // the caller rather than returning false.
            if (dbName.ToLower().Equals("master"))
            {
                return false;
            }

            // The connection targets master so that the session itself is not holding the database
            // being detached.
            SqlConnection conn = new SqlConnection(String.Format("Integrated Security=SSPI;Pooling=false;Persist Security Info=False;Initial Catalog={0};Data Source=" + serverName, "master"));
            try
            {
                conn.Open();
                SqlCommand sqlCommand = new SqlCommand("sp_detach_db", conn);
                sqlCommand.CommandType = CommandType.StoredProcedure;
                sqlCommand.Parameters.AddWithValue("@dbname", dbName);
                SqlDataReader dr = sqlCommand.ExecuteReader();
                dr.Close();
            }
            finally
            {
                // Released on a failed detach too, before the exception reaches the caller
                conn.Close();
                conn.Dispose();
            }
            conn = null;
            return true;
        }
        #endregion Database Methods

        #region "Service Methods"
        /// <summary>
        /// Start a service and wait (up to 60 seconds) until it's started
        /// </summary>
        /// <param name="serviceName">Service to start</param>
        /// <returns>False for error and True for success</returns>
        public static bool StartService(string serviceName)
        {
            bool retCode = false;
            try
            {
                ServiceController service = new ServiceController(serviceName);

                if (service.Status != ServiceControllerStatus.Running)
                    service.Start();
                // Throws System.ServiceProcess.TimeoutException after 60 seconds, which the catch
                // turns into false.
                service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 0, 60));
                retCode = service.Status == ServiceControllerStatus.Running;
            }
            catch
            {
                // Do nothing
            }
            return retCode;
        }

        /// <summary>
        /// Stop a service and wait (up to 60 seconds) until it's stopped
        /// </summary>
        /// <param name="serviceName">Service to stop</param>
        /// <returns>false for error and true for success</returns>
        public static bool StopService(string serviceName)
        {
            bool retCode = false;
            try
            {
                ServiceController service = new ServiceController(serviceName);

                if (service.Status != ServiceControllerStatus.Stopped)
                    service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
                retCode = service.Status == ServiceControllerStatus.Stopped;
            }
            catch
            {
                // Do nothing
            }
            // A short pause after stopping, even on failure, before the caller touches the
            // service's files.
            Thread.Sleep(500);
            return retCode;
        }

        /// <summary>
        /// Determines if a service by the specified name exists and if it's running
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="serviceExists">set to true if the serice exists and false if not</param>
        /// <param name="serviceIsRunning">Set to true if the service is running and false if not</param>
        /// <returns>true if service exists and false if not</returns>
        public static bool ServiceExists(string serviceName, out bool  serviceExists, out bool  serviceIsRunning)
        {
            serviceExists = false;
            serviceIsRunning = false;

            try
            {
                ServiceController service = new ServiceController(serviceName);

                // Reading Status throws InvalidOperationException when no service of that name
                // exists; that is how absence is detected.
                ServiceControllerStatus status = service.Status;
                serviceExists = true;
                if(status == ServiceControllerStatus.Running)
                {
                    serviceIsRunning = true;
                }
            }
            catch
            {
                //Ignore here..service has defaulted to false.
            }

            return serviceExists;
        }
        #endregion

        #region "Msde Install methods"
        /// <summary>
        /// Returns the number after the last "MainEngineThread is returning " in a UTF-16 setup
        /// log, or 0 when the file, the marker or a number is missing. For example "...returning
        /// 1618\r\n" gives 1618.
        /// </summary>
        public static int ParseMsdeExitCode(string logFilePath)
        {
            int returnCode = 0;

            if (File.Exists(logFilePath))
            {
                // Open file
                StreamReader sr = new StreamReader(logFilePath, UnicodeEncoding.Unicode);
                // Read file contents
                string fileContents = sr.ReadToEnd();
                // Close
                sr.Close();
                // Find "MainEngineThread is returning 1618"
                int idx = fileContents.LastIndexOf("MainEngineThread is returning ");
                // A marker at the very start of the file (index 0) is ignored, just like no marker
                // at all.
                if (idx > 0)
                {
                    idx = idx + "MainEngineThread is returning ".Length;
                    fileContents = fileContents.Substring(idx).Trim();
                    // Extract number
                    idx = 0;
                    // Keeps only the leading digits; if the text ends in digits the loop runs out
                    // without trimming, so all of it is parsed.
                    while (idx < fileContents.Length)
                    {
                        if (Char.IsDigit(fileContents[idx]))
                        {
                            ++idx;
                        }
                        else
                        {
                            fileContents = fileContents.Substring(0, idx);
                            break;
                        }
                    }
                    double num = 0;
                    // Parsed as a double so a digit run too long for an int still parses;
                    // Convert.ToInt32 then throws OverflowException for values above int.MaxValue.
                    if (Double.TryParse(fileContents, System.Globalization.NumberStyles.Integer, System.Globalization.NumberFormatInfo.InvariantInfo, out num))
                    {
                        returnCode = Convert.ToInt32(num);
                    }
                }
            }

            return returnCode;
        }
        #endregion "Msde Install methods"

        #region "Remove File/Path methods"

        /// <summary>
        /// Recursively deletes the specified directory
        /// </summary>
        /// <param name="path">path to delete</param>
        /// <returns>True for success, False if not</returns>
        public static bool DeleteTree(string path)
        {
            // Holds the last item being deleted so a failure log names the file or folder that
            // caused it.
            string fileName = "";
            try
            {
                Trace.WriteLine(DateTime.Now + ": Deleting " + path);
                DirectoryInfo dir = new DirectoryInfo(path);

                foreach (FileInfo file in dir.GetFiles())
                {
                    if ((file.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        // ReadOnly is cleared before deleting because File.Delete throws
                        // UnauthorizedAccessException on read-only files.
                        file.Attributes -= FileAttributes.ReadOnly;
                    }
                    if ((file.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        file.Attributes -= FileAttributes.Hidden;
                    }
                    fileName = file.FullName;
                    File.Delete(file.FullName);
                }

                foreach (DirectoryInfo di in dir.GetDirectories())
                {
                    if ((di.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly)
                    {
                        di.Attributes -= FileAttributes.ReadOnly;
                    }
                    if ((di.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden)
                    {
                        di.Attributes -= FileAttributes.Hidden;
                    }
                    DeleteTree(di.FullName);
                }
                fileName = path;
                // Subfolders are already gone by now; the recursive flag only clears anything left
                // over. The first failure stops the whole tree and returns false.
                Directory.Delete(path, true);
                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(DateTime.Now + string.Format(": Failed to delete file or path '{0}', error was: {1}", fileName, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Recursively search for the specified file. This function starts in the specified directory
        /// and will search all sub-directories. It stops and returns the full path to the specified
        /// file name... if file is found or will return a null string if the file is not found
        /// </summary>
        /// <param name="path">Directory to start the search</param>
        /// <param name="file">File to search for</param>
        /// <param name="searchSubDirectories">If true the function searches all available subdirectories</param>
        /// <returns>The full path to the file or a null string if it doesn't find the file</returns>
        public static string SearchForFile(string path, string file, bool searchSubDirectories)
        {
            // determine files in current directory
            if (!Directory.Exists(path))
            {
                // Return null string
                return string.Empty;
            }

            string[] files = Directory.GetFiles(path, file);

            // Subfolders are searched only when nothing matched here, depth-first in
            // GetDirectories order, and the first hit wins.
            if (files.Length == 0 & searchSubDirectories)
            {
                foreach (string curDir in Directory.GetDirectories(path))
                {
                    string pathName = SearchForFile(curDir, file, searchSubDirectories);
                    if (pathName != null && pathName.Length > 0)
                        return pathName;
                }
                return string.Empty;
            }

            // With several matches in one folder, the first returned by Directory.GetFiles is
            // used, and that order is not guaranteed.
            return files.Length == 0 ? string.Empty : files[0];
        }

        #endregion "Remove File/Path methods"

        #region "File methods"
        /// <summary>
        /// Copy all files in the source directory to the destination directory...
        /// If the destination folder does not exist, the function will create it
        /// if createDestinationFolder is true
        /// </summary>
        /// <param name="source">Source path</param>
        /// <param name="destination">Destination path</param>
        /// <param name="searchPattern">Search pattern. Ex. "*.dll"</param>
        /// <param name="createDestinationFolder">Set to true to create the destination directory if it doesn't exist</param>
        /// <returns>True for success or false for failure</returns>
        public static bool CopyFiles(string source, string destination, string searchPattern, bool createDestinationFolder)
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(source);
                FileInfo[] files = di.GetFiles(searchPattern);
                // The destination is created only when at least one file matches; with no matches
                // the method returns true and creates nothing.
                if (files.Length > 0 && createDestinationFolder)
                {
                    if (!Directory.Exists(destination))
                    {
                        Directory.CreateDirectory(destination);
                    }
                }
                foreach (FileInfo file in files)
                {
                    if (!File.Exists(Path.Combine(source, file.Name)))
                    {
                        Trace.WriteLine("File not found: " + Path.Combine(source, file.Name));
                    }
                    Trace.WriteLine(DateTime.Now + ": Copying " + Path.Combine(source, file.Name) +
                                                                                 " to " + Path.Combine(destination, file.Name));
                    // A read-only target would make the overwrite fail, so the flag is cleared and
                    // the old file deleted before the copy.
                    if (File.Exists(Path.Combine(destination, file.Name)))
                    {
                        RemoveFileAttribute(new FileInfo(Path.Combine(destination, file.Name)), FileAttributes.ReadOnly);
                        File.Delete(Path.Combine(destination, file.Name));
                    }
                    // One failed copy ends the loop and returns false, leaving files already
                    // copied in place.
                    File.Copy(Path.Combine(source, file.Name), Path.Combine(destination, file.Name), true);
                }

                return true;
            }
            catch (Exception e)
            {
                Trace.WriteLine(DateTime.Now + ": Failed to copy file, error was: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Removes the specified attribute flag from the specified file, if the flag is set
        /// </summary>
        /// <param name="file">FileInfo</param>
        /// <param name="attribute">File attribute to remove</param>
        public static void RemoveFileAttribute(FileInfo file, FileAttributes attribute)
        {
            if (((file != null) && file.Exists) && ((file.Attributes & attribute) == attribute))
            {
                file.Attributes &= ~attribute;
            }
        }

        #endregion "File methods"


        #region Registry Helper functions
        /// <summary>
        /// Returns defaultValue both when the subkey is missing and when the value is missing;
        /// baseKey must not be null.
        /// </summary>
        public static object GetRegistryValue(Microsoft.Win32.RegistryKey baseKey, string subKeyName, string valueName, object defaultValue)
        {
            Microsoft.Win32.RegistryKey subKey = baseKey.OpenSubKey(subKeyName);
            object subKeyValue = defaultValue;
            if (subKey != null)
            {
                subKeyValue = subKey.GetValue(valueName, defaultValue);
                subKey.Close();
                subKey = null;
            }

            return subKeyValue;
        }

        #endregion Register helper functions

        /// <summary>
        /// Appends a timestamped line to EnterpriseInstaller.log in the application folder; any
        /// write failure is swallowed so logging never stops setup.
        /// </summary>
        public static void LogSetupMessage(string message)
        {
            string path = Path.Combine(Common.CurrentApplicationPath, "EnterpriseInstaller.log");

            try
            {
                // Create a writer and open the file:
                using (StreamWriter log = new StreamWriter(path, true, Encoding.Default))
                {
                    log.WriteLine("[{0}] {1}", DateTime.Now.ToString("MM/dd/yyyy HH:mm:ss.fff"), message);
                }
            }
            catch
            {
            }
        }

    }
}
