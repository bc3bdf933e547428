// Stand-in for SQL Server, used on machines without one: speaks TDS to the program's own SqlClient
// and hands the SQL on to SQLite. This file: the master file, the list of attached databases.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace EnterpriseInstaller.Stubs.SqlServer
{
    /// <summary>
    /// The attached databases (name, data file, log file), kept in the SQLite master file.
    /// <c>master</c> is always there; its data file is the master file.
    /// </summary>
    internal static class Catalog
    {
        private static string _master;

        /// <summary>Opens the master file, creating it when needed.</summary>
        public static void Open(string path)
        {
            _master = Path.GetFullPath(path);
            Exec("CREATE TABLE IF NOT EXISTS databases (name TEXT PRIMARY KEY COLLATE NOCASE, datafile TEXT, logfile TEXT)");
        }

        /// <summary>All databases as {name, data file, log file}, master first.</summary>
        public static List<string[]> List()
        {
            var list = new List<string[]> { new[] { "master", _master, null } };
            Exec("SELECT * FROM databases ORDER BY rowid", r => list.Add(new[] { r.GetString(0), r.GetString(1), r.IsDBNull(2) ? null : r.GetString(2) }));
            return list;
        }

        /// <summary>The database of that name (in any case), or null.</summary>
        public static string[] Find(string name)
        {
            return List().Find(d => d[0].Equals(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The local path of a file name that may be written with backslashes.</summary>
        public static string Local(string file)
        {
            return file.Replace('\\', '/');
        }

        /// <summary>
        /// Runs one statement on the master file (values bound to @n, @d, @l), passing each row to read: sp_attach_db
        /// inserts a row (name, data file, log file) into databases, sp_detach_db deletes it (its files stay).
        /// </summary>
        public static void Exec(string sql, Action<SqliteDataReader> read = null, params string[] values)
        {
            lock (typeof(Catalog))
                using (var c = new SqliteConnection("Data Source=" + _master))
                using (var cmd = new SqliteCommand(sql, c))
                {
                    c.Open();
                    for (int i = 0; i < values.Length; i++)
                        cmd.Parameters.AddWithValue("@" + "ndl"[i], (object)values[i] ?? DBNull.Value);
                    using (SqliteDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            read(r);
                }
        }
    }
}
