/*
 * Checks from the command line whether a server answers for the Oracle databases Trac and Tractst.
 * Main reads the server, an optional port (default 1521) and an optional SSL flag. It then prints
 * each alias's tnsnames.ora entry through resolvetns, and runs testDBConnection for each database.
 * testDBConnection builds its own connect descriptor from the arguments, so the printed entries
 * are only shown and do not feed the tests. Test_DB_Connection opens the connection through
 * DataCommandFactory and runs a query. It returns either success text or the error message, then
 * clears the connection pools.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using Oracle.ManagedDataAccess.Client;

namespace medsvrping
{

    class Program
    {
        /// <summary>
        /// Shared by every resolvetns call and overwritten on each one; it is not read outside
        /// resolvetns.
        /// </summary>
        public static String tns_admin = String.Empty;
        static void Main(string[] args)
        {
            try
            {
                if(args.Length == 0)
                {
                    Console.WriteLine("Missing argument IP/Servername");
                    Console.WriteLine("Usage: medsvrping [IP or Servername] [Optional Port] [Optional SSL]");
                    Console.WriteLine();
                    return;
                }
                //setup basic vars
                var port = "1521";
                var useSSL = false;
                var portini = "on Port " + port;
                // With four or more arguments neither branch runs, so the default port and plain
                // TCP are used.
                if (args.Length == 2)
                {
                    // Strips list punctuation at each end in turn, e.g. "[1522]," becomes
                    // "[1522]", then "1522]", then "1522".
                    port = args[1].Trim(',').Trim('[').Trim(']');
                    portini = "on Port " + port;
                }
                else if (args.Length == 3)
                {
                    port = args[1].Trim(',').Trim('[').Trim(']');
                    portini = "on Port " + port;
                    try
                    {
                        // Any third argument containing "ssl" in any case, such as "useSSL",
                        // switches the protocol to TCPS.
                        if (args[2].ToUpper().Contains("SSL"))
                        {
                            useSSL = true;
                            portini += " using SSL/TLS";
                        }
                    }
                    catch
                    {
                        useSSL = false;
                    }
                }

                //resolve tnsnames for Trac & Tractst
                string tractns;
                // The same variable is reused, so each entry is printed before the next lookup
                // replaces it.
                tractns = resolvetns("Trac");
                Console.WriteLine("TNSNames.ora contents for Trac");
                Console.WriteLine(tractns);
                Console.WriteLine();
                tractns = resolvetns("Tractst");
                Console.WriteLine("TNSNames.ora contents for Tractst");
                Console.WriteLine(tractns);
                Console.WriteLine();

                //test connections to Trac and Tractst databases
                var servername = args[0].Trim(',').Trim('[').Trim(']');
                Console.WriteLine("Testing Trac database connection for " + servername + " " + portini);
                // Failures come back as message text rather than exceptions, so the Tractst test
                // still runs after a failed Trac test.
                string result = testDBConnection(servername, "Trac", port, useSSL);
                Console.WriteLine(result);
                Console.WriteLine();
                Console.WriteLine("Testing Tractst database connection for " + servername + " " + portini);
                result = testDBConnection(servername, "Tractst", port, useSSL);
                Console.WriteLine(result);
                Console.WriteLine();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                Console.WriteLine();
                return;
            }
        }

        

        private static string testDBConnection(string servername, string dbName, string port, bool useSSL)
        {
            var protocol = "TCP";
            if (useSSL)
            {
                protocol = "TCPS";
            }
            
            // The descriptor names the database by SID, which is the dbName argument, e.g. SID =
            // Trac. The host and port come straight from the command line.
            string connStr = "Data Source=(DESCRIPTION = (ADDRESS_LIST =(ADDRESS = (PROTOCOL = " + protocol + ")(HOST = " + servername + ")(PORT = " + port + ")))(CONNECT_DATA =(SID = " + dbName + ")));User Id=medselect;Password=YOUR_PASSWORD;";
            string sql = "select name from v$database order by name";

            // Passes a 5-second limit, used for both the command timeout and the connection
            // timeout.
            return Test_DB_Connection(connStr, sql, 5);
        }
        
        public static string Test_DB_Connection(string testConnectionString, string testSQL, int timeout = 5)
        {
            var result = "";
            // The connection was created inside the command by DataCommandFactory. The inner using
            // disposes it before the command itself is disposed.
            using (var cmd = DataCommandFactory(testConnectionString, testSQL))
            {
                using (var conn = cmd.Connection)
                {
                    try
                    {
                        cmd.CommandTimeout = timeout;
                        // The descriptor string already ends in ';', so appending gives
                        // "...;Connection Timeout=5;".
                        conn.ConnectionString += "Connection Timeout=" + timeout + ";";
                        conn.Open();
                        // The query only proves the session works; no rows are read.
                        cmd.ExecuteNonQuery();
                        result = "Connection Successful";
                    }
                    catch (Exception ex)
                    {
                        result = ex.Message;
                    }
                }
            }
            // Emptying the pools makes the next test open a new physical connection instead of
            // reusing a pooled one.
            ClearAllPools();
            return result;
        }

        public static IDbCommand DataCommandFactory(String connection, String sQL)
        {
            // not dealing with anything other than oracle right now...
            OracleConnection oraConn = new OracleConnection(connection);
            OracleCommand oraCmd = new OracleCommand(sQL, oraConn);
            return oraCmd;
        }

        public static void ClearAllPools()
        {
            OracleConnection.ClearAllPools();
        }

        private static String resolvetns(String arg)
        {
            try
            {
                // GetEnvironmentVariable returns null when TNS_ADMIN is unset, so ToUpper throws
                // and control reaches the fallback below. An empty value is routed the same way by
                // the explicit throw.
                tns_admin = System.Environment.GetEnvironmentVariable("TNS_ADMIN").ToUpper();
                if (tns_admin == "") { throw new Exception(); }
            }
            catch (Exception ex)
            {
                Console.WriteLine("TNS_ADMIN variable not set");
                Console.WriteLine();
                // Falls back to the directory that holds the executable.
                tns_admin = Application.StartupPath; // if environment is not set they local directory 
            }

            if (!Directory.Exists(tns_admin)) 
            {
                Console.WriteLine("TNS_ADMIN path not exists");
                Console.WriteLine();
                return "TNS_ADMIN path not exists";
            }
            string tnsEntry = string.Empty;
            string tnsData = string.Empty;
            if (System.IO.File.Exists(System.IO.Path.Combine(tns_admin, "tnsnames.ora")))
            {
                using (StreamReader tnsfile = File.OpenText(System.IO.Path.Combine(tns_admin, "tnsnames.ora")))
                {
                    string line;
                    while ((line = tnsfile.ReadLine()) != null)
                    {
                        // Lines starting with '#' and empty lines are dropped. The rest lose their
                        // spaces, are uppercased and joined into one string with no line breaks.
                        if (line.StartsWith("#")) { }
                        else {
                            if (line == "") { continue; }
                            tnsData += line.Replace(" ", string.Empty).ToUpper();
                        }
                    }
                }

                
                // level counts open parentheses. At depth 0 an '=' is the alias separator and
                // becomes '#', and a ')' that returns to depth 0 ends an entry and gets a newline.
                // For example "TRAC=(DESCRIPTION=(...))" becomes "TRAC#(DESCRIPTION=(...))"
                // followed by a newline.
                int level = 0;
                var modified = new List<char>();

                foreach (var c in tnsData)
                {
                    if (c == '(') level++;
                    if (c == ')') level--;

                    var newChar = (level == 0 && c == '=') ? '#' : c;
                    modified.Add(newChar);

                    if (level == 0 && c == ')')
                    {
                        modified.AddRange(Environment.NewLine);
                    }
                }

                tnsData = new string(modified.ToArray());
                Dictionary<string, string> dict = new Dictionary<string, string>();
                using (StringReader reader = new StringReader(tnsData))
                {
                    string line = string.Empty;
                    while ((line = reader.ReadLine()) != null)
                    {
                        // Only depth-0 '=' were replaced, so the split yields the alias and the
                        // whole parenthesised descriptor.
                        string[] parts = line.Split('#');
                        // parts[0] is the alias and parts[1] is its description. A line with no
                        // '#' is skipped, and of a repeated alias the first entry is kept, so the
                        // connection checks still run.
                        if (parts.Length > 1 && !dict.ContainsKey(parts[0]))
                        {
                            dict.Add(parts[0], parts[1]);
                        }
                    }
                }
                // Keys were uppercased with the file text, so "Trac" matches an alias written as
                // trac or TRAC.
                if (dict.ContainsKey(arg.ToUpper()))
                {
                    tnsEntry = dict[arg.ToUpper()];
                }
                else
                {
                    // Lookup failures return message text, which Main prints in place of the
                    // entry.
                    tnsEntry = "Tns value not found in tnsnames.ora";
                }
            }
            else
            {
                tnsEntry = "Tnsnames.ora not found";
            }
            

            return tnsEntry;
        }
    }
}
