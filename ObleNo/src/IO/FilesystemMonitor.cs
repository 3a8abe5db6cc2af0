/*
 * Wraps a FileSystemWatcher so that a new file is reported through OnFileCreated only once it has
 * gone quiet and can be opened exclusively, while deletes and renames of files not awaiting that
 * report pass straight through. The watcher handlers record each pending path and the time of its
 * latest event in _EventList under _EventListLock. A thread started by the constructor polls a
 * snapshot of that list and reports entries that are old enough and not locked. Dispose signals
 * that thread to stop and releases the watcher.
 */
using System;
using System.IO;
using System.Threading;
using System.Collections.Generic;
using ObleNo.Threading;

namespace ObleNo.IO
{
    public class FilesystemMonitor : IDisposable
    {
        public delegate void FileCreatedHandler(string FullPath);
        public delegate void FileDeletedHandler(string FullPath);
        public delegate void FileRenamedHandler(string OldFullPath, string NewFullPath);
        public delegate void ThreadErrorHandler(Exception Error);

        #region Declarations
        public event FileCreatedHandler OnFileCreated;
        public event FileDeletedHandler OnFileDeleted;
        public event FileRenamedHandler OnFileRenamed;
        public event ThreadErrorHandler OnThreadError;
        private FileSystemWatcher _Watcher;
        /// <summary>
        /// Milliseconds the monitor loop waits on the stop event per pass, so a stop request is
        /// seen within about this time.
        /// </summary>
        private int _YieldTime = 10;
        /// <summary>
        /// Milliseconds between scans of the pending list, and also the quiet time an entry needs
        /// since its last event before it is reported.
        /// </summary>
        private int _PollInterval = 500;
        /// <summary>
        /// Longest time, in milliseconds, Dispose waits for the monitor thread to end.
        /// </summary>
        private int _MonitorStopTimeout = 1000;
        private Thread _Monitor;
        private ManualResetEvent _MonitorStopCondition;
        private object _EventListLock = new object();
        /// <summary>
        /// Maps the full path of each created but unreported file to the time of its latest create,
        /// change or rename; watcher callbacks and the monitor thread both use it, so every access
        /// holds _EventListLock.
        /// </summary>
        private Dictionary<string, DateTime> _EventList = new Dictionary<string, DateTime>();
        #endregion

        #region CTor/DTor
        public FilesystemMonitor()
        {
            _Watcher = new FileSystemWatcher();
            InitFSW();
        }

        public FilesystemMonitor(string path)
        {
            _Watcher = new FileSystemWatcher(path);
            InitFSW();
        }

        public FilesystemMonitor(string path, string filter)
        {
            _Watcher = new FileSystemWatcher(path, filter);
            InitFSW();
        }

        private void InitFSW()
        {
            // Size and LastWrite make writes to a pending file raise Changed, which pushes its
            // report time back.
            _Watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.LastAccess;
            _Watcher.Created += new FileSystemEventHandler(_Watcher_Created);
            _Watcher.Changed += new FileSystemEventHandler(_Watcher_Changed);
            _Watcher.Deleted += new FileSystemEventHandler(_Watcher_Deleted);
            _Watcher.Renamed += new RenamedEventHandler(_Watcher_Renamed);
            // The stop event must exist before the thread starts, because the loop waits on it at
            // once.
            _MonitorStopCondition = new ManualResetEvent(false);
            _Monitor = new Thread(Monitor);
            // The thread runs from construction on but only scans while MonitoringEnabled is true.
            _Monitor.Start(new ThreadParameter());
        }
        #endregion

        #region Properties
        // Path to watch
        public string Path
        {
            get { return _Watcher.Path; }
            set { _Watcher.Path = value; }
        }

        public string Filter
        {
            get { return _Watcher.Filter; }
            set { _Watcher.Filter = value; }
        }

        // Watcher enabled?
        public bool MonitoringEnabled
        {
            get { return _Watcher.EnableRaisingEvents; }
            set { _Watcher.EnableRaisingEvents = value; }
        }

        // Include subdirectories
        public bool IncludeSubdirectories
        {
            get { return _Watcher.IncludeSubdirectories; }
            set { _Watcher.IncludeSubdirectories = value; }
        }
        #endregion

        /// <summary>
        /// Counts a file as locked when opening it for read and write with no sharing throws an
        /// IOException, as while another process still holds it open; on success the handle is
        /// closed at once.
        /// </summary>
        public static bool FileLocked(string FullPath)
        {
            try
            {
                using (FileStream fileStream = File.Open(FullPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                {
                    fileStream.Close();
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        private void Monitor(object ThreadParam)
        {
            try
            {
                // Zero ticks marks that no scan has run yet, so the first enabled pass scans
                // without waiting.
                DateTime LastPoll = new DateTime(0);
                while (!_MonitorStopCondition.WaitOne(_YieldTime))
                    if (MonitoringEnabled)
                    {
                        if ((0 == LastPoll.Ticks) || ((double)_PollInterval < (DateTime.Now - LastPoll).TotalMilliseconds))
                        {
                            Dictionary<string, DateTime> TempList;
                            lock (_EventListLock)
                                TempList = new Dictionary<string, DateTime>(_EventList);
                            foreach(KeyValuePair<string, DateTime> Evt in TempList)
                                if (_PollInterval < (DateTime.Now - Evt.Value).TotalMilliseconds && !FileLocked(Evt.Key))
                                {
                                    if (OnFileCreated != null)
                                        OnFileCreated(Evt.Key);
                                    lock (_EventListLock)
                                        _EventList.Remove(Evt.Key);
                                }
                            // The interval runs from the end of one scan.
                            LastPoll = DateTime.Now;
                        }
                    }
            }
            catch (Exception e)
            {
                // Any exception in the loop, including one from a subscriber, is passed here and
                // ends the thread; nothing restarts it.
                if (OnThreadError != null)
                    OnThreadError(e);
            }
        }

        private void _Watcher_Created(object sender, FileSystemEventArgs e)
        {
            lock (_EventListLock)
            {
                // A repeated Created for a pending path restarts its quiet time.
                if (_EventList.ContainsKey(e.FullPath))
                    _EventList[e.FullPath] = DateTime.Now;
                else
                    _EventList.Add(e.FullPath, DateTime.Now);
            }
        }

        private void _Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            // Only pending paths are touched; changes to other files raise no event.
            lock (_EventListLock)
                if (_EventList.ContainsKey(e.FullPath))
                    _EventList[e.FullPath] = DateTime.Now;
        }

        private void _Watcher_Deleted(object sender, FileSystemEventArgs e)
        {

            // A file deleted before it was reported is dropped silently, so subscribers hear of
            // neither its creation nor its deletion.
            lock (_EventListLock)
                if (_EventList.ContainsKey(e.FullPath))
                    _EventList.Remove(e.FullPath);
                else if (OnFileDeleted != null)
                    OnFileDeleted(e.FullPath);
        }

        private void _Watcher_Renamed(object sender, RenamedEventArgs e)
        {
            lock (_EventListLock)
                if (_EventList.ContainsKey(e.OldFullPath))
                {
                    // A pending file's entry moves to its new name with a fresh time, so only the
                    // new path is later reported as created, and no rename event is raised.
                    _EventList.Remove(e.OldFullPath);
                    if (_EventList.ContainsKey(e.FullPath))
                        _EventList[e.FullPath] = DateTime.Now;
                    else
                        _EventList.Add(e.FullPath, DateTime.Now);
                }
                else if (OnFileRenamed != null)
                    OnFileRenamed(e.OldFullPath, e.FullPath);
        }

        #region IDisposable Members
        ~FilesystemMonitor()
        {
            // Passing false only marks the object disposed, leaving the thread and watcher alone.
            Dispose(false);
        }
        private bool disposed = false;
        public void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // Disabling events stops new entries, the set event makes WaitOne return true
                    // so the loop ends, and Join waits up to _MonitorStopTimeout.
                    MonitoringEnabled = false;
                    _MonitorStopCondition.Set();
                    _Monitor.Join(_MonitorStopTimeout);
                    _Watcher.Dispose();
                    _Watcher = null;
                }
                disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // After a full dispose the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
