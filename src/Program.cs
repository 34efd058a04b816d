/*
 * Starts the service from a key=value config file, then serves requests one line at a time. Start
 * parses the config and resolves file paths against the config's own folder. It then runs the
 * schema script when a probe query fails and builds a Bravifen instance from the three config
 * objects. Run reads lines until input ends and picks a public instance method of Bravifen by name
 * and argument count. It converts the JSON arguments to that method's parameter types and writes
 * one JSON line per request: the return value, or an object with an error message.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StructNxLib;

namespace Bravifen
{
    // The start: reads config.ini, applies db/schema.sql to a database that has no tables yet, builds the
    // service and answers one command a line: METHOD_NAME [json array of the arguments].
    public static class Program
    {
        public static void Main(string[] args)
        {
            // With no command-line argument, config.ini is resolved against the current working
            // directory.
            Bravifen oService = Start(args.Length > 0 ? args[0] : "config.ini");
            Run(oService, Console.In, Console.Out);
            Environment.Exit(0);
        }

        public static Bravifen Start(string configPath)
        {
            // Each trimmed line that contains '=' and doesn't start with ';' or '#' is split at
            // its first '=', so "Password=a=b" gives "a=b". A repeated key makes ToDictionary
            // throw, and a key that is read below but absent throws KeyNotFoundException.
            Dictionary<string, string> cfg = File.ReadAllLines(configPath)
                .Select(l => l.Trim())
                .Where(l => l.Contains('=') && !l.StartsWith(";") && !l.StartsWith("#"))
                .ToDictionary(l => l.Substring(0, l.IndexOf('=')).Trim(), l => l.Substring(l.IndexOf('=') + 1).Trim());
            // Relative LogPath and DataSource values are taken from the config's folder, not the
            // working directory; Path.Combine returns an absolute second value unchanged.
            string root = Path.GetDirectoryName(Path.GetFullPath(configPath));
            LoggerNxINI oLogger = new LoggerNxINI { LogPath = Path.Combine(root, cfg["LogPath"]) };
            DBConfigNxINI oDB = new DBConfigNxINI
            {
                DataSource = Path.Combine(root, cfg["DataSource"]),
                UserID = cfg["UserID"],
                Password = cfg["Password"],
                InitialCataLog = cfg["InitialCatalog"]
            };
            MTDLLPATHINI oMT = new MTDLLPATHINI { DLLPath = cfg["DLLPath"] };

            SqlConnection oConnection = new SqlConnection(new SqlConnectionStringBuilder { DataSource = oDB.DataSource, UserID = oDB.UserID, Password = oDB.Password, InitialCatalog = oDB.InitialCataLog }.ConnectionString);
            oConnection.Open();
            try
            {
                // Any failure of this probe, not only a missing tbl_Settings table, sends control
                // to the catch, which runs the whole schema script.
                new SqlCommand("select count(*) from tbl_Settings", oConnection).ExecuteScalar();
            }
            catch (Exception)
            {
                new SqlCommand(File.ReadAllText(Path.Combine(root, "db", "schema.sql")), oConnection).ExecuteNonQuery();
            }
            oConnection.Close();

            return new Bravifen(oLogger, oDB, oMT);
        }

        public static void Run(Bravifen oService, TextReader input, TextWriter output)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                    continue;
                // Everything before the first space is the method name; a line without a space
                // calls a method with no arguments.
                int space = line.IndexOf(' ');
                string name = space < 0 ? line : line.Substring(0, space);
                try
                {
                    // For "GET_X [1,\"a\"]" the name is GET_X and args holds two elements; text
                    // after the space that isn't a JSON array makes Parse throw, which is reported
                    // as an error line.
                    JArray args = space < 0 ? new JArray() : JArray.Parse(line.Substring(space + 1));
                    // Methods are told apart only by name and parameter count; if two overloads
                    // have the same count, the first one GetMethods returns is used.
                    MethodInfo method = typeof(Bravifen).GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Count);
                    if (method == null)
                    {
                        output.WriteLine(JsonConvert.SerializeObject(new { error = "unknown method " + name + " with " + args.Count + " arguments" }));
                        continue;
                    }
                    // Each argument is converted by position to the matching parameter's type; a
                    // value that can't be converted fails here, before the method runs.
                    object[] values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                    // A void method, or one returning null, produces the line "null".
                    output.WriteLine(JsonConvert.SerializeObject(method.Invoke(oService, values)));
                }
                catch (Exception ex) when (ex is JsonException || ex is ArgumentException || ex is FormatException || ex is TargetInvocationException)
                {
                    // A TargetInvocationException wraps what the called method threw, so its inner
                    // message is reported. Exceptions of other types pass the filter by and end
                    // Run.
                    output.WriteLine(JsonConvert.SerializeObject(new { error = (ex is TargetInvocationException ? ex.InnerException : ex).Message }));
                }
            }
        }
    }
}
