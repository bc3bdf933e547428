// Stand-in for osql.exe, the SQL Server command-line query tool, on machines without it.
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Osql
{
    /// <summary>
    /// osql -E -S server [-b] [-n] -d database (-i file | -Q text): runs the batches between GO
    /// lines with integrated security and prints the server's messages. With -b the first batch
    /// that raises an error ends the run with exit code 1; a failed connection always does.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            try
            {
                return Run(args);
            }
            catch (Exception e)
            {
                Print(e);
                return 1;
            }
        }

        private static int Run(string[] args)
        {
            string server = ".", database = "master", text = "";
            bool abortOnError = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "-S": server = args[++i]; break;
                    case "-d": database = args[++i]; break;
                    case "-i": text = File.ReadAllText(args[++i]); break;
                    case "-Q": text = args[++i]; break;
                    case "-b": abortOnError = true; break;
                }
            }

            using (SqlConnection connection = new SqlConnection("Integrated Security=SSPI;Pooling=false;Initial Catalog=" + database + ";Data Source=" + server))
            {
                connection.InfoMessage += (sender, e) =>
                {
                    foreach (SqlError message in e.Errors)
                        Console.WriteLine(message.Message);
                };
                connection.Open();

                bool failed = false;
                foreach (string batch in Regex.Split(text, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                {
                    if (batch.Trim().Length == 0)
                        continue;
                    try
                    {
                        new SqlCommand(batch, connection) { CommandTimeout = 0 }.ExecuteNonQuery();
                    }
                    catch (Exception e)
                    {
                        Print(e);
                        failed = true;
                        if (abortOnError)
                            break;
                    }
                }
                return failed && abortOnError ? 1 : 0;
            }
        }

        /// <summary>
        /// Prints each error of a SqlException as osql does, else the exception's message.
        /// </summary>
        private static void Print(Exception e)
        {
            SqlException sqlException = e as SqlException;
            if (sqlException == null)
            {
                Console.WriteLine(e.Message);
                return;
            }
            // Messages (level 10 or less) come along with errors: print them first, as plain text.
            foreach (SqlError error in sqlException.Errors.Cast<SqlError>().OrderBy(error => error.Class > 10))
            {
                if (error.Class > 10)
                    Console.WriteLine("Msg {0}, Level {1}, State {2}, Server {3}, Line {4}", error.Number, error.Class, error.State, error.Server, error.LineNumber);
                Console.WriteLine(error.Message);
            }
        }
    }
}
