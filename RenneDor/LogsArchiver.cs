/*
 * Empties a log stream that has grown too large and, in extended mode, first copies the log file
 * on disk into an archive folder named after the log's base name. Archive names carry the date as
 * yyyyMMdd and an instance counter that starts at 0 and never resets, so a log named logs gives
 * logs\logs_yyyyMMdd_0.txt, then _1, across days too. Extended mode also governs the archive
 * folder: switching it on empties or creates the folder, switching it off deletes it with
 * everything inside.
 */
namespace RenneDor
{
    using System;
    using System.IO;

    public class LogsArchiver
    {
        protected string _BaseLogName;
        protected int _CurrentArchiveNb;
        protected string _LogFolder;
        protected string _LogExtension = ".txt";
        protected bool _IsExtended;

        public string ArchiveFolder
        {
            get
            {
                return _LogFolder + @"\" + _BaseLogName;
            }
        }
        public string LogName
        {
            get
            {
                return String.Format(@"{0}\{1}{2}", _LogFolder, _BaseLogName, _LogExtension);
            }
        }
        public string ArchiveName
        {
            get
            {
                DateTime now = DateTime.Now;
                // Month and day are zero-padded to two digits; the year is printed as is.
                string nowByString = String.Format("{0}{1}{2}", 
                    now.Year,
                    now.Month.ToString().PadLeft(2, '0'),
                    now.Day.ToString().PadLeft(2, '0'));
                return String.Format(@"{4}\{0}_{1}_{2}{3}", _BaseLogName, nowByString, _CurrentArchiveNb, _LogExtension, ArchiveFolder);
            }
        }
        public bool IsExtended
        {
            get
            {
                return _IsExtended;
            }
            set
            {
                SetExtendedState(value);
            }
        }

        public LogsArchiver(string baseLogName, string logFolder, string logExtension) 
            : this(baseLogName, logFolder, logExtension, false)
        {

        }
        public LogsArchiver(string baseLogName, string logFolder, string logExtension, bool extendedLogging)
        {
            // Null or empty arguments fall back to a default base name and a fixed default folder;
            // a null or empty extension keeps .txt.
            _BaseLogName = String.IsNullOrEmpty(baseLogName) ? "RenneDorLog" : baseLogName;
            _LogFolder = String.IsNullOrEmpty(logFolder) ? @"C:\Program Files\LANDETRO\WebMonitor\DebugLogs" : logFolder;
            if (!String.IsNullOrEmpty(logExtension)) _LogExtension = logExtension;
            // Initialize log archive folder
            if (!Directory.Exists(_LogFolder))
            {
                Directory.CreateDirectory(_LogFolder);
            }
            // Runs even for false, so a new non-extended archiver deletes any archive folder
            // already there for this base name.
            SetExtendedState(extendedLogging);
        }
        /// <summary>
        /// File delete failures are ignored, leaving those files; a failure of the recursive folder
        /// delete is not caught.
        /// </summary>
        protected void SetExtendedState(bool extendedLogging)
        {
            _IsExtended = extendedLogging;
            if (_IsExtended)
            {
                if (Directory.Exists(ArchiveFolder))
                {
                    string[] files = Directory.GetFiles(ArchiveFolder);
                    foreach (string file in files)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                else
                {
                    Directory.CreateDirectory(ArchiveFolder);
                }
            }
            else if (Directory.Exists(ArchiveFolder))
            {
                Directory.Delete(ArchiveFolder, true);
            }
        }
        public void Archive(Stream sourceStream)
        {
            if (_IsExtended)
            {
                // LogName must be the file that sourceStream writes to. An archive with the same
                // name is overwritten. The log is read sharing write, since its writer holds it open.
                using (FileStream log = new FileStream(LogName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (FileStream archive = new FileStream(ArchiveName, FileMode.Create))
                {
                    log.CopyTo(archive);
                }
            }
            // The stream is emptied and the counter advanced whether or not a copy was made.
            sourceStream.SetLength(0);
            _CurrentArchiveNb++;
        }

    }
}
