using System;
using System.Data.SqlClient;
using System.IO;
using StructNxLib;

namespace Bravifen.Tests
{
    // A fresh database with db/schema.sql applied, in a folder of its own, and the settings that point at it.
    public class TestDb
    {
        public readonly string Folder;
        public readonly LoggerNxINI Logger;
        public readonly DBConfigNxINI DB;
        public readonly MTDLLPATHINI MT;

        public static string Root
        {
            get
            {
                string dir = AppContext.BaseDirectory;
                while (!File.Exists(Path.Combine(dir, "Bravifen.sln")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public TestDb()
        {
            Folder = Path.Combine(Path.GetTempPath(), "bravifen-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Logger = new LoggerNxINI { LogPath = Path.Combine(Folder, "logs") };
            DB = new DBConfigNxINI { DataSource = Path.Combine(Folder, "test.db"), UserID = "u", Password = "p", InitialCataLog = "Bravifen" };
            MT = new MTDLLPATHINI { DLLPath = Folder };
            SqlConnection oConnection = new SqlConnection("Data Source=" + DB.DataSource);
            oConnection.Open();
            new SqlCommand(File.ReadAllText(Path.Combine(Root, "db", "schema.sql")), oConnection).ExecuteNonQuery();
            oConnection.Close();
        }
    }
}
