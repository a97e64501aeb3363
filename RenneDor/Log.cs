/*
 * Static logger for the whole process that writes three files in one folder: an info log of text
 * lines, an error log taking only errors and warnings, and a data log of raw payload bytes.
 * InitializeLoggingPath must run first; until logFile is set the text methods return at once, and
 * LogData2 also needs enableLogData. Each file's writes are serialized by locking that file's
 * writer or stream, and are flushed right away. Sizes are checked now and then against a 30 MiB
 * cap: the info and data logs are emptied through their LogsArchiver, while the error log is
 * simply truncated.
 */
namespace RenneDor
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    public class Log
    {
        /// <summary>
        /// 31457280 = 30 × 1024 × 1024 bytes, the size cap for all three files.
        /// </summary>
        private const long MaxLogFileSize = 31457280;

        /// <summary>
        /// Shared call counter for the text logs; the info log size is checked when its
        /// pre-increment value is a multiple of 100, the error log size when its current value is a
        /// multiple of 1000.
        /// </summary>
        protected static int lineNo = 0;
        protected static StreamWriter logFile = null;
        protected static FileStream logData2 = null;
        protected static StreamWriter logError = null;
        protected static LogsArchiver logFileArchiver = null;
        protected static LogsArchiver logData2Archiver = null;
        /// <summary>
        /// Payload bytes passed to LogData2 since the data log was last emptied; header and CRLF
        /// bytes are not counted.
        /// </summary>
        protected static int dataLogsLength = 0;
        protected static string debugPath = "";
        protected static string infoFileName = "";
        protected static string dataFileName = "";
        protected static bool isInitialized = false;
        /// <summary>
        /// Off by default; LogData2 writes nothing until a caller sets it.
        /// </summary>
        public static bool enableLogData = false;
        /// <summary>
        /// While false, payloads flagged as decrypted HTTPS are logged as a byte count, not as
        /// content.
        /// </summary>
        private static bool enableLogDecyptedHTTPSData = false;

        public static bool IsInitialized
        {
            get
            {
                return isInitialized;
            }
        }
        public static bool DecyptedHTTPSDataLoggingEnabled
        {
            get
            {
                return enableLogDecyptedHTTPSData;
            }
        }

        public static void InitializeLoggingPath(string path)
        {
            InitializeLoggingPath(path, "logs.txt", "datalogs2.txt");
        }
        /// <summary>
        /// Marks the logger initialized and opens each file in folderPath, closing any left by an
        /// earlier call first. The info and error logs are created through StreamWriter's path
        /// constructor, which overwrites existing content; the data log is opened only when a data
        /// file name is given.
        /// </summary>
        public static void InitializeLoggingPath(string folderPath, string _infoFileName, string _dataFileName)
        {
            isInitialized = true;
            infoFileName = _infoFileName;
            dataFileName = _dataFileName;
            debugPath = folderPath;
            if (logFile != null)
            {
                lock (logFile)
                {
                    logFile.Close();
                }
            }
            logFile = new StreamWriter(folderPath + @"\" + infoFileName);
            if (!String.IsNullOrEmpty(dataFileName))
            {
                try
                {
                    if (logData2 != null)
                    {
                        lock (logData2)
                        {
                            logData2.Close();
                        }
                    }
                    FileInfo dataFileInfo = new FileInfo(folderPath + @"\" + dataFileName);
                    // Either mode leaves the data log empty at start, so its count starts again.
                    logData2 = new FileStream(folderPath + @"\" + dataFileName, dataFileInfo.Exists ? FileMode.Truncate : FileMode.Create);
                    dataLogsLength = 0;
                }
                catch (Exception ex)
                {
                    // The info log is already open here, so the failure can be written to it.
                    LogInfo(LogLevel._Error, "ERROR initializing datalog2, {0}, {1}", ex.Message, ex.StackTrace);
                }
            }
            if (logError != null)
            {
                lock (logError)
                {
                    logError.Close();
                }
            }
            // The error log has a fixed name and no archiver; it is truncated in place when too
            // large.
            logError = new StreamWriter(folderPath + @"\errorLogs.txt");
            // Both archivers start non-extended, and building them deletes any archive folder
            // already present for their base names.
            logFileArchiver = new LogsArchiver(Path.GetFileNameWithoutExtension(infoFileName), debugPath, ".txt");
            logData2Archiver = new LogsArchiver(Path.GetFileNameWithoutExtension(dataFileName), debugPath, ".txt");
        }
        /// <summary>
        /// Turns archive copies on or off for both archivers and does nothing before
        /// initialization; turning it on deletes files already in the archive folders.
        /// </summary>
        public static void SetExtendedLogging(bool value)
        {
            if (logFileArchiver == null)
            {
                return;
            }
            logFileArchiver.IsExtended = value;
            if (logData2Archiver == null)
            {
                return;
            }
            logData2Archiver.IsExtended = value;
        }
        /// <summary>
        /// Closes the three files but leaves the fields and isInitialized unchanged, so later calls
        /// still pass the null checks and their writes fail inside the try blocks and are dropped.
        /// </summary>
        public static void UnInitializeLogging()
        {
            if (logFile != null)
            {
                lock (logFile)
                {
                    logFile.Close();
                }
            }
            if (logData2 != null)
            {
                lock (logData2)
                {
                    logData2.Close();
                }
            }
            if (logError != null)
            {
                lock (logError)
                {
                    logError.Close();
                }
            }
        }
        /// <summary>
        /// Writes one line with ID and level to the info log; errors and warnings go to the error
        /// log first. The template is formatted outside any try block, so a bad template or
        /// argument list throws to the caller.
        /// </summary>
        public static void LogInfoID(LogLevel level, string id, string template, params object[] objects)
        {
            if (logFile == null)
            {
                return;
            }
            string message = String.Format(template, objects);
            try
            {
                if (level == LogLevel._Error || level == LogLevel.Warning)
                {
                    if (logError != null)
                    {
                        // lineNo is only read here, so the size check runs when an error arrives
                        // while the shared count stands at 0, 1000, 2000 and so on.
                        if (lineNo % 1000 == 0)
                        {
                            FileInfo errorFileInfo = new FileInfo(debugPath + @"\errorLogs.txt");
                            if (errorFileInfo.Length > MaxLogFileSize)
                            {
                                lock (logError)
                                {
                                    logError.BaseStream.SetLength(0);
                                }
                            }
                        }
                        // Error lines get no marker; warning lines get 'Warning:' and a tab before
                        // the ID.
                        string prefix = level == LogLevel.Warning ? "Warning:\t" : "";
                        lock (logError)
                        {
                            logError.WriteLine("{0:dd/MM/yyyy HH:mm:ss.fff} {4}\t{3}{1}\t{2}", DateTime.Now, id, message, prefix, Thread.CurrentThread.ManagedThreadId);
                            logError.Flush();
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            try
            {
                // The count before the increment is used, so the very first call, at lineNo 0, also checks the size.
                if ((Interlocked.Increment(ref lineNo) - 1) % 100 == 0)
                {
                    try
                    {
                        FileInfo infoFileInfo = new FileInfo(debugPath + @"\" + infoFileName);
                        if (infoFileInfo.Length > MaxLogFileSize)
                        {
                            lock (logFile)
                            {
                                // Archive empties the info log; any failure in the size check only
                                // skips the rollover, and the line is still written.
                                logFileArchiver.Archive(logFile.BaseStream);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                lock (logFile)
                {
                    logFile.WriteLine("{0:dd/MM/yyyy HH:mm:ss.fff} {4}\t{3}\t{1}\t{2}", DateTime.Now, id, message, level, Thread.CurrentThread.ManagedThreadId);
                    logFile.Flush();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Writes to the info log only, whatever the level, and the line holds just time, thread ID
        /// and message.
        /// </summary>
        public static void LogInfo(LogLevel level, string template, params object[] objects)
        {
            if (logFile == null)
            {
                return;
            }
            try
            {
                if ((Interlocked.Increment(ref lineNo) - 1) % 100 == 0)
                {
                    try
                    {
                        FileInfo infoFileInfo = new FileInfo(debugPath + @"\" + infoFileName);
                        if (infoFileInfo.Length > MaxLogFileSize)
                        {
                            lock (logFile)
                            {
                                logFileArchiver.Archive(logFile.BaseStream);
                            }
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                // Formatting is inside the try here, so a bad template is dropped silently.
                string message = String.Format(template, objects);
                lock (logFile)
                {
                    logFile.WriteLine("{0:dd/MM/yyyy HH:mm:ss.fff} {2}\t{1}", DateTime.Now, message, Thread.CurrentThread.ManagedThreadId);
                    logFile.Flush();
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Appends one block: two blank lines, a '***' header with time, thread ID, session ID and
        /// tag, then the first dataLen bytes of data, then CRLF.
        /// </summary>
        public static void LogData2(string sessionID, byte[] data, int dataLen, string tag, bool isDecryptedHttpsData)
        {
            if (!enableLogData || logData2 == null)
            {
                return;
            }
            try
            {
                int totalLength;
                lock (logData2)
                {
                    dataLogsLength += dataLen;
                    totalLength = dataLogsLength;
                }
                // Example: 31,457,000 bytes logged plus a 500-byte payload gives 31,457,500, over
                // 31,457,280, so the file is emptied and the count restarts at 500, the payload
                // about to be written.
                if (totalLength > MaxLogFileSize)
                {
                    try
                    {
                        lock (logData2)
                        {
                            logData2Archiver.Archive(logData2);
                            dataLogsLength = dataLen;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                byte[] header;
                if (isDecryptedHttpsData && !enableLogDecyptedHTTPSData)
                {
                    header = Encoding.ASCII.GetBytes(String.Format("\r\n\r\n***{0:dd/MM/yyyy HH:mm:ss.fff} {1} {2} {3}| {4} bytes of HTTPS data", DateTime.Now, Thread.CurrentThread.ManagedThreadId, sessionID, tag, dataLen));
                    lock (logData2)
                    {
                        logData2.Write(header, 0, header.Length);
                        logData2.WriteByte(13);
                        logData2.WriteByte(10);
                        logData2.Flush();
                    }
                }
                else
                {
                    header = Encoding.ASCII.GetBytes(String.Format("\r\n\r\n***{0:dd/MM/yyyy HH:mm:ss.fff} {1} {2} {3}|", DateTime.Now, Thread.CurrentThread.ManagedThreadId, sessionID, tag));
                    lock (logData2)
                    {
                        logData2.Write(header, 0, header.Length);
                        logData2.Write(data, 0, dataLen);
                        logData2.WriteByte(13);
                        logData2.WriteByte(10);
                        logData2.Flush();
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        public static void DumpMemoryInfo()
        {
        }
    }
}
