using System.Data.SqlClient;

namespace StructNxLib
{
    // The settings the start reads from config.ini and hands to every library.
    public class LoggerNxINI
    {
        public string LogPath;
    }

    public class DBConfigNxINI
    {
        public string DataSource;
        public string UserID;
        public string Password;
        public string InitialCataLog;

        // The shared database, the connection string built as src/Bravifen.cs builds it: each library opens it so.
        internal SqlConnection OpenConnection()
        {
            // SqlConnectionStringBuilder quotes each value, so a password holding ';' or '=' stays
            // a single value instead of splitting the connection string.
            SqlConnection oConnection = new SqlConnection(new SqlConnectionStringBuilder
            {
                DataSource = DataSource,
                UserID = UserID,
                Password = Password,
                InitialCatalog = InitialCataLog
            }.ConnectionString);
            // The connection is opened before it is returned, so the caller owns it open and must
            // dispose it. If the server cannot be reached, Open throws and nothing is returned.
            oConnection.Open();
            return oConnection;
        }
    }

    public class MTDLLPATHINI
    {
        public string DLLPath;
    }

    // One value a level; every spelling the files use is an alias of its level.
    public enum LogItemSeverity
    {
        /// <summary>
        /// Levels rise from DEBUG 0 to CRITICAL 4, so a threshold test such as severity &gt;=
        /// Warning keeps warnings, errors and critical entries. Aliases share a value, so ToString
        /// may return any spelling of a level, and a switch can list only one name per level.
        /// </summary>
        DEBUG = 0, Debug = DEBUG,
        INFO = 1, INFORMATION = INFO, Information = INFO, INFORM = INFO, INFORMATIONAL = INFO, NORMAL = INFO, MESSAGE = INFO,
        Warning = 2, LOG_MEDIUM = Warning,
        ERROR = 3, Error = ERROR, LOG_HIGH = ERROR,
        CRITICAL = 4, Critical = CRITICAL, FATAL = CRITICAL, FatalError = CRITICAL
    }
}
