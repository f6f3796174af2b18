/*
 * Appends log lines to a per-name .log file under the user's application-data folder and echoes
 * each line to the console. The file is deleted when the logger is built, so each run starts with
 * an empty log. A write lock serializes appends that come from several threads.
 */
using System;
using System.IO;
using System.Threading;

namespace ProcessCommunication 
{
    public class FileLogger : ILogger
    {
        string _path;
        bool _isWritingFile;
        /// <summary>
        /// Only write locks are ever taken, so this acts as a plain mutual-exclusion lock around
        /// each append.
        /// </summary>
        readonly ReaderWriterLockSlim lock_ = new ReaderWriterLockSlim();
        public FileLogger(string fileName)
        {
            _path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData).Replace("Roaming", "") + "LocalLow/ValvoLio/Outcore/" + fileName + ".log";
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        public void Log(string message)
        {
            WriteToFile(message);
        }
        public void LogError(string message)
        {
            WriteToFile("error: " + message);
        }
        public void LogWarning(string message)
        {
            WriteToFile("warning: " + message);
        }
        private void WriteToFile(string message)
        {
            lock_.EnterWriteLock();
            try
            {
                File.AppendAllText(_path, message + Environment.NewLine);
                Console.WriteLine(message);
            }
            finally
            {
                lock_.ExitWriteLock();
            }
        }
    }
}
