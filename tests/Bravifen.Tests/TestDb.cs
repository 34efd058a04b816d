/*
 * Gives each test a throwaway folder under the temp directory that holds a database file, a log
 * folder and the settings objects pointing at them. The constructor can run db/schema.sql from the
 * solution root on the new database. Start instead writes a config.ini and a copy of the schema
 * into the same folder and passes them to Program.Start, so several starts on one TestDb share one
 * database.
 */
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
                // Walks up from the test binaries until a folder holds Bravifen.sln. If none does,
                // GetDirectoryName returns null at the drive root and Path.Combine throws.
                while (!File.Exists(Path.Combine(dir, "Bravifen.sln")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public TestDb() : this(true)
        {
        }

        public TestDb(bool applySchema)
        {
            // The "N" format gives 32 hex digits without hyphens, so each instance gets a folder
            // of its own.
            Folder = Path.Combine(Path.GetTempPath(), "bravifen-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Folder);
            Logger = new LoggerNxINI { LogPath = Path.Combine(Folder, "logs") };
            DB = new DBConfigNxINI { DataSource = Path.Combine(Folder, "test.db"), UserID = "u", Password = "p", InitialCataLog = "Bravifen" };
            MT = new MTDLLPATHINI { DLLPath = Folder };
            // Without the schema, the database is not opened here, and creating the tables is left
            // to the start.
            if (!applySchema)
                return;
            SqlConnection oConnection = new SqlConnection("Data Source=" + DB.DataSource);
            oConnection.Open();
            new SqlCommand(File.ReadAllText(Path.Combine(Root, "db", "schema.sql")), oConnection).ExecuteNonQuery();
            oConnection.Close();
        }

        // The service as the start builds it: a config.ini in this folder, db/schema.sql beside it.
        public Bravifen Start()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "db"));
            // Overwrite is true so Start can run again on the same folder, as the restart test
            // does.
            File.Copy(Path.Combine(Root, "db", "schema.sql"), Path.Combine(Folder, "db", "schema.sql"), true);
            string config = Path.Combine(Folder, "config.ini");
            File.WriteAllText(config, "[Logger]\nLogPath=logs\n[Database]\nDataSource=test.db\nUserID=u\nPassword=p\nInitialCatalog=Bravifen\n[MT5]\nDLLPath=.\n");
            return Program.Start(config);
        }
    }
}
