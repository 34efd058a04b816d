/*
 * Appends timestamped lines to one file per instance and creates the folder when the instance is
 * built. The static fileLock makes appends from all instances in the process run one at a time.
 */
using System;
using System.IO;
using StructNxLib;

namespace LoggerNxLib
{
    // Appends "UTC time, severity, message" lines to one file in the folder that LoggerNxINI names.
    public class LoggerNxLib
    {
        private readonly string filePath;
        private static readonly object fileLock = new object();

        public LoggerNxLib(LoggerNxINI oLoggerINI, DBConfigNxINI oDBConfig, string fileName)
        {
            // A null LoggerNxINI or an empty LogPath puts the log in the current directory.
            string folder = string.IsNullOrEmpty(oLoggerINI?.LogPath) ? "." : oLoggerINI.LogPath;
            Directory.CreateDirectory(folder);
            filePath = Path.Combine(folder, fileName);
        }

        public void logMsg(string message, LogItemSeverity severity)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff") + ", " + severity + ", " + message + Environment.NewLine;
            lock (fileLock)
                File.AppendAllText(filePath, line);
        }
    }
}
