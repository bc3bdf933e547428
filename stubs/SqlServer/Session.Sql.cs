// Stand-in for SQL Server, used on machines without one: speaks TDS to the program's own SqlClient
// and hands the SQL on to SQLite. This file: the program's T-SQL, made into SQLite statements.
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Data.Sqlite;

namespace EnterpriseInstaller.Stubs.SqlServer
{
    /// <summary>A T-SQL error, sent to the client as an ERROR token.</summary>
    internal sealed class SqlError : Exception
    {
        /// <summary>The error number.</summary>
        public readonly int Number;

        /// <summary>An error with its number and text.</summary>
        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    internal partial class Session
    {
        #region Fields

        /// <summary>Words that begin a statement: statements need no separator between them.</summary>
        private static readonly string[] Keys = "SELECT INSERT UPDATE DELETE CREATE ALTER DROP IF BEGIN END SET USE PRINT BULK".Split(' ');

        private readonly HashSet<string> _attached = new HashSet<string>();
        private SqliteConnection _db;
        private string _dbName;
        private bool _rpc;
        private Dictionary<string, object> _pars;

        /// <summary>A statement: its tokens (T); an IF: condition (T) and statement (Then); a BEGIN … END block (Then).</summary>
        private sealed class Stmt
        {
            public List<string> T = new List<string>();
            public List<Stmt> Then;
        }

        #endregion

        #region Requests

        /// <summary>Runs a procedure called by RPC: sp_executesql, sp_who, sp_attach_db, sp_detach_db.</summary>
        private void Proc(string name, List<KeyValuePair<string, object>> args)
        {
            List<string> v = args.ConvertAll(a => Convert.ToString(a.Value));
            string db = v.Count > 0 ? v[0] : ""; // the database name, or sp_executesql's statement
            var pars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            args.ForEach(a => pars[a.Key] = a.Value);
            if (name == "sp_executesql")
                Run(db, pars);
            else if (name == "sp_who")
            {
                var rows = new List<object[]>();
                lock (All)
                    All.ForEach(s => rows.Add(new object[] { (long)s._spid, s._login, s._dbName }));
                Table(new[] { "spid", "loginame", "dbname" }, rows);
            }
            else if (name == "sp_attach_db" && Catalog.Find(db) != null)
                throw new SqlError(1801, "Database '" + db + "' already exists. Choose a different database name.");
            else if (name == "sp_attach_db")
            {
                string missing = v.Count < 2 ? "" : v.Find(f => v.IndexOf(f) > 0 && !File.Exists(Catalog.Local(f)));
                if (missing != null)
                    throw new SqlError(5120, "Unable to open the physical file \"" + missing + "\". The file does not exist.");
                Catalog.Exec("INSERT INTO databases VALUES (@n, @d, @l)", null, db, v[1], v.Count > 2 ? v[2] : null);
            }
            else if (name == "sp_detach_db" && Catalog.Find(db) != null && db.ToLower() != "master")
                Catalog.Exec("DELETE FROM databases WHERE name = @n", null, db);
            else if (name == "sp_detach_db")
                throw new SqlError(15010, "The database '" + db + "' does not exist. Supply a valid database name.");
            else
                throw new SqlError(2812, "Could not find stored procedure '" + name + "'.");
        }

        /// <summary>Runs the work (an error ends it with an ERROR token), then the closing DONE, or RETURNSTATUS and DONEPROC.</summary>
        private void Guard(Action work)
        {
            int status = 0;
            try
            {
                work();
            }
            catch (Exception e)
            {
                string text = e.Message.Substring(e.Message.LastIndexOf('\n') + 1);
                string[] known = { "no such table", "208", "no such column", "207", "already exists", "2714", "UNIQUE constraint", "2627", "syntax error", "102" };
                int k = Array.FindIndex(known, x => x.Length > 4 && text.Contains(x));
                Message(0xAA, e is SqlError ? ((SqlError)e).Number : k >= 0 ? int.Parse(known[k + 1]) : 50000, 16, text);
                status = 2;
            }
            if (_rpc)
            {
                _w.Write((byte)0x79);
                _w.Write(-status);
            }
            Done(_rpc ? 0xFE : 0xFD, status, 0);
        }

        /// <summary>Makes that database the current one (USE, or the login's database).</summary>
        private void Use(string name)
        {
            string[] d = Catalog.Find(name);
            SqliteConnection db = null;
            try
            {
                if (d != null)
                {
                    db = new SqliteConnection("Data Source=" + Catalog.Local(d[1]));
                    db.Open();
                    using (var schema = new SqliteCommand("SELECT count(*) FROM sqlite_master", db))
                        schema.ExecuteScalar();
                }
            }
            catch (SqliteException)
            {
                db.Dispose();
                db = null;
            }
            // A database that is not attached, or whose data file is not a database, refuses the login
            if (db == null)
                throw new SqlError(4060, "Cannot open database \"" + name + "\" requested by the login. The login failed.");
            if (_db != null)
                _db.Dispose();
            _db = db;
            _attached.Clear();
            _w.Write((byte)0xE3);
            _w.Write((ushort)(3 + 2 * (d[0].Length + (_dbName ?? "master").Length)));
            _w.Write((byte)1);
            Name(d[0]);
            Name(_dbName ?? "master");
            _dbName = d[0];
        }

        #endregion

        #region Statements

        /// <summary>Runs each statement of a batch, with sp_executesql's parameters (named with @).</summary>
        private void Run(string sql, Dictionary<string, object> pars)
        {
            _pars = pars ?? new Dictionary<string, object>();
            List<string> t = Tokenize(sql);
            for (int i = 0; i < t.Count; )
                Exec(Parse(t, ref i));
        }

        /// <summary>Runs a statement; an IF's condition is evaluated by SQLite.</summary>
        private void Exec(Stmt s)
        {
            if (s.Then == null && s.T.Count > 0)
                Simple(s.T);
            else if (s.T.Count == 0 || Convert.ToInt32(Scalar(Rewrite(s.T), "SELECT CASE WHEN ", " THEN 1 ELSE 0 END")) == 1)
                s.Then?.ForEach(Exec);
        }

        /// <summary>One statement: SET is ignored; USE, PRINT, BULK INSERT, ALTER TABLE … ADD are done here; the rest by SQLite.</summary>
        private void Simple(List<string> raw)
        {
            string k = Up(raw[0]);
            List<string> t = Rewrite(raw);
            if (k == "USE")
                Use(Unq(raw[1]));
            else if (k == "PRINT")
                Message(0xAB, 0, 0, Convert.ToString(Scalar(t.GetRange(1, t.Count - 1), "SELECT ")));
            else if (k == "BULK")
                Bulk(t);
            else if (k == "ALTER" && t.Count > 4 && Up(t[3]) == "ADD" && Up(t[4]) != "COLUMN" && Up(t[4]) != "CONSTRAINT")
                AlterAdd(t);
            else if (k != "SET")
                using (SqliteCommand cmd = Cmd(t))
                using (SqliteDataReader r = cmd.ExecuteReader())
                {
                    if (r.FieldCount == 0 && (k == "INSERT" || k == "UPDATE" || k == "DELETE"))
                        Done(0xFD, 0x11, r.RecordsAffected);
                    var names = new string[r.FieldCount];
                    var rows = new List<object[]>();
                    for (int i = 0; i < names.Length; i++)
                        names[i] = r.GetName(i).IndexOfAny("( '".ToCharArray()) < 0 ? r.GetName(i) : "";
                    while (r.Read())
                    {
                        rows.Add(new object[names.Length]);
                        for (int i = 0; i < names.Length; i++)
                        {
                            try
                            {
                                rows[rows.Count - 1][i] = r.IsDBNull(i) ? null : r.GetValue(i);
                            }
                            catch (FormatException)
                            {
                                rows[rows.Count - 1][i] = r.GetString(i);
                            }
                        }
                    }
                    if (names.Length > 0)
                        Table(names, rows);
                }
        }

        /// <summary>
        /// ALTER TABLE t ADD c …[, …]: one SQLite ADD COLUMN each. SQLite refuses a default of the current time
        /// there: such a column is added without it (and without NOT NULL) and its rows set to that time.
        /// </summary>
        private void AlterAdd(List<string> t)
        {
            for (int i = 4, start = 4, d = 0; i <= t.Count; i++)
            {
                d += i == t.Count ? 0 : t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                if (i < t.Count && (d > 0 || t[i] != ","))
                    continue;
                List<string> def = t.GetRange(start, i - start);
                int k = def.FindIndex(x => Up(x) == "DEFAULT");
                string now = k > 0 && k + 1 < def.Count && Up(def[k + 1]).StartsWith("CURRENT_") ? def[k + 1] : null;
                if (now != null)
                    def.RemoveAll(x => Up(x) == "DEFAULT" || x == now || Up(x) == "NOT" || Up(x) == "NULL");
                Sql("ALTER TABLE " + t[2] + " ADD COLUMN " + string.Join(" ", def));
                if (now != null)
                    Sql("UPDATE " + t[2] + " SET " + def[0] + " = " + now);
                start = i + 1;
            }
        }

        /// <summary>
        /// BULK INSERT t FROM 'file' WITH (… FIELDTERMINATOR = ',' …): each line into the table's columns in
        /// order, the last column taking the rest of the line; an empty field is NULL (KEEPNULLS).
        /// </summary>
        private void Bulk(List<string> t)
        {
            int from = t.FindIndex(x => Up(x) == "FROM"), ft = t.FindIndex(x => Up(x) == "FIELDTERMINATOR"), n = 0;
            string table = string.Join(" ", t.GetRange(2, from - 2)), file = Str(t[from + 1]);
            if (!File.Exists(Catalog.Local(file)))
                throw new SqlError(4860, "Cannot bulk load. The file \"" + file + "\" does not exist.");
            var cols = new List<string>();
            using (var cmd = new SqliteCommand("SELECT * FROM " + table + " LIMIT 0", _db))
            using (SqliteDataReader r = cmd.ExecuteReader())
                while (cols.Count < r.FieldCount)
                    cols.Add("@p" + cols.Count);
            using (SqliteTransaction tx = _db.BeginTransaction())
            using (var cmd = new SqliteCommand("INSERT INTO " + table + " VALUES (" + string.Join(", ", cols) + ")", _db, tx))
            {
                foreach (string line in File.ReadAllLines(Catalog.Local(file)))
                {
                    string[] f = line.TrimEnd('\r').Split(new[] { ft > 0 ? Str(t[ft + 2]) : "\t" }, cols.Count, StringSplitOptions.None);
                    cmd.Parameters.Clear();
                    for (int i = 0; i < cols.Count; i++)
                        cmd.Parameters.AddWithValue(cols[i], i < f.Length && f[i].Length > 0 ? f[i] : (object)DBNull.Value);
                    n += line.Length > 0 ? cmd.ExecuteNonQuery() : 0;
                }
                tx.Commit();
            }
            Done(0xFD, 0x11, n);
        }

        #endregion

        #region Translation

        /// <summary>T-SQL as tokens: words, numbers, 'strings' (N dropped), "names" (also [names]), symbols.</summary>
        private static List<string> Tokenize(string s)
        {
            var t = new List<string>();
            Func<char, bool> word = x => char.IsLetterOrDigit(x) || "_@#".IndexOf(x) >= 0;
            for (int i = 0, j, n = s.Length; i < n; i = j)
            {
                char c = s[i];
                j = i + 1;
                if (c == '-' && j < n && s[j] == '-')
                    j = s.IndexOf('\n', i) < 0 ? n : s.IndexOf('\n', i);
                else if (c == '/' && j < n && s[j] == '*')
                    j = s.IndexOf("*/", i) < 0 ? n : s.IndexOf("*/", i) + 2;
                else if (!char.IsWhiteSpace(c) && !((c == 'N' || c == 'n') && j < n && s[j] == '\''))
                {
                    for (bool open = c == '\''; open && j < n; j++)
                        open = s[j] != '\'' || (j + 1 < n && s[j + 1] == '\'' && ++j > 0);
                    if (c == '[' || c == '"')
                        j = s.IndexOf(c == '[' ? ']' : '"', j) + 1;
                    j = j == 0 ? n : j;
                    while (j < n && word(c) && (word(s[j]) || s[j] == '$' || (s[j] == '.' && char.IsDigit(c))))
                        j++;
                    while (j < n && "<>!=|".IndexOf(c) >= 0 && "<>=|".IndexOf(s[j]) >= 0)
                        j++;
                    t.Add(c == '[' ? "\"" + s.Substring(i + 1, j - i - 2) + "\"" : s.Substring(i, j - i));
                }
            }
            return t;
        }

        /// <summary>Reads from token i one statement, an IF with its statement, or a BEGIN … END block.</summary>
        private static Stmt Parse(List<string> t, ref int i)
        {
            var s = new Stmt();
            if (Up(t[i]) == "IF")
            {
                for (int d = 0; ++i < t.Count && (d > 0 || Array.IndexOf(Keys, Up(t[i])) < 0); s.T.Add(t[i]))
                    d += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                s.Then = new List<Stmt> { i < t.Count ? Parse(t, ref i) : new Stmt() };
            }
            else if (Up(t[i]) == "BEGIN")
            {
                s.Then = new List<Stmt>();
                for (i++; i < t.Count && Up(t[i]) != "END"; )
                    s.Then.Add(Parse(t, ref i));
                i++;
            }
            else
                for (int d = 0, cases = 0; i < t.Count && t[i] != ";" && (s.T.Count == 0 || d > 0 || cases > 0 || !Starts(Up(t[i]), Up(t[i - 1]), s.T)); s.T.Add(t[i++]))
                {
                    d += t[i] == "(" ? 1 : t[i] == ")" ? -1 : 0;
                    cases += Up(t[i]) == "CASE" ? 1 : Up(t[i]) == "END" ? -1 : 0;
                }
            i += i < t.Count && t[i] == ";" ? 1 : 0;
            return s;
        }

        /// <summary>Whether word w (after word p) begins a new statement rather than going on with statement cur.</summary>
        private static bool Starts(string w, string p, List<string> cur)
        {
            string first = Up(cur[0]);
            bool sets = cur.Exists(c => Up(c) == "SET"), selects = cur.Exists(c => Up(c) == "SELECT" || Up(c) == "VALUES");
            switch (Array.IndexOf(Keys, w) < 0 ? "" : w)
            {
                case "":
                    return false;
                case "SELECT":
                    return p != "UNION" && p != "ALL" && p != "AS" && (first != "INSERT" || selects);
                case "SET":
                    return first != "UPDATE" || sets;
                case "INSERT":
                    return p != "BULK";
                default:
                    return w != "IF" || p != "TABLE";
            }
        }

        /// <summary>
        /// T-SQL to SQLite: db.dbo.table and db..table (another database's file is attached), dbo., sysdatabases
        /// and sysfiles, serverproperty('productversion'), is_srvrolemember, is_member, col_length, left.
        /// </summary>
        private List<string> Rewrite(List<string> src)
        {
            var t = new List<string>(src);
            var r = new List<string>();
            for (int i = 0; i < t.Count; i++)
            {
                string w = t[i], u = Up(w), next = i + 1 < t.Count ? t[i + 1] : "";
                int e = next != "." || i + 3 >= t.Count || u == "DBO" ? 0 : t[i + 2] == "." ? i + 3 : t[i + 3] == "." && i + 4 < t.Count ? i + 4 : 0;
                if (e > 0)
                    w = TableRef(Unq(w), t[i = e]);
                else if (u == "DBO" && next == "." && i + 2 < t.Count)
                    u = Up(w = t[i += 2]);
                if (u == "SYSDATABASES" || u == "SYSFILES")
                    w = TableRef(_dbName, w);
                switch (next == "(" ? u : "")
                {
                    case "SERVERPROPERTY":
                        w = Up(t[i + 2]) == "'PRODUCTVERSION'" ? "'" + Program.Version + "'" : "NULL";
                        i += 3;
                        break;
                    case "IS_SRVROLEMEMBER":
                    case "IS_MEMBER":
                        w = "1";
                        i += 3;
                        break;
                    case "COL_LENGTH":
                        w = "(SELECT CASE WHEN COUNT(*) > 0 THEN 1 END FROM pragma_table_info(" + t[i + 2] + ") WHERE name = " + t[i + 4] + " COLLATE NOCASE)";
                        i += 5;
                        break;
                    case "LEFT": // left(s, n) is substr(s, 1, n)
                        int j = i + 2;
                        for (int d = 0; j < t.Count && (d > 0 || t[j] != ","); j++)
                            d += t[j] == "(" ? 1 : t[j] == ")" ? -1 : 0;
                        t.Insert(Math.Min(j + 1, t.Count), "1 ,");
                        w = "substr";
                        break;
                }
                r.Add(w);
            }
            return r;
        }

        /// <summary>
        /// A table of database db as SQLite names it: the current database's as it is, another's in that
        /// database's file (attached); sysdatabases and sysfiles are temporary views of the master file.
        /// </summary>
        private string TableRef(string db, string table)
        {
            string name = Unq(table).ToLowerInvariant(), alias = "\"" + db.ToLowerInvariant() + "\"";
            string[] d = Catalog.Find(db);
            if (d == null)
                throw new SqlError(911, "Database '" + db + "' does not exist. Make sure that the name is entered correctly.");
            if (name == "sysdatabases" || name == "sysfiles")
            {
                var sel = new List<string>();
                List<string[]> all = Catalog.List();
                for (int i = 0; i < all.Count; i++)
                    if (name == "sysdatabases")
                        sel.Add("SELECT " + Q(all[i][0]) + " AS name, " + (i + 1) + " AS dbid, " + Q(all[i][1]) + " AS filename");
                    else if (i < 2 && d[i + 1] != null)
                        sel.Add("SELECT " + Q(Path.GetFileNameWithoutExtension(Catalog.Local(d[i + 1]))) + " AS name, " + Q(d[i + 1]) + " AS filename");
                alias = "\"" + name + "$" + d[0] + "\"";
                Sql("DROP VIEW IF EXISTS temp." + alias);
                Sql("CREATE TEMP VIEW " + alias + " AS " + string.Join(" UNION ALL ", sel));
                return "temp." + alias;
            }
            if (d[0] == _dbName)
                return table;
            if (_attached.Add(alias))
                Sql("ATTACH DATABASE " + Q(Catalog.Local(d[1])) + " AS " + alias);
            return alias + "." + table;
        }

        /// <summary>A SQLite command of these tokens (between head and tail), with the parameters they name.</summary>
        private SqliteCommand Cmd(List<string> t, string head = "", string tail = "")
        {
            var cmd = new SqliteCommand(head + string.Join(" ", t) + tail, _db);
            foreach (string w in t)
                if (w[0] == '@' && _pars.ContainsKey(w) && !cmd.Parameters.Contains(w))
                    cmd.Parameters.AddWithValue(w, _pars[w]);
            return cmd;
        }

        /// <summary>The first value that these tokens (between head and tail) select.</summary>
        private object Scalar(List<string> t, string head, string tail = "")
        {
            using (SqliteCommand cmd = Cmd(t, head, tail))
                return cmd.ExecuteScalar();
        }

        private void Sql(string sql)
        {
            using (var cmd = new SqliteCommand(sql, _db))
                cmd.ExecuteNonQuery();
        }

        private static string Up(string s)
        {
            return s.ToUpperInvariant();
        }

        /// <summary>The name in "quotes".</summary>
        private static string Unq(string s)
        {
            return s.StartsWith("\"") ? s.Substring(1, s.Length - 2) : s;
        }

        /// <summary>The text of a 'string' token.</summary>
        private static string Str(string s)
        {
            return s.Substring(1, s.Length - 2).Replace("''", "'");
        }

        /// <summary>A SQL string literal, or NULL.</summary>
        private static string Q(string s)
        {
            return s == null ? "NULL" : "'" + s.Replace("'", "''") + "'";
        }

        #endregion
    }
}
