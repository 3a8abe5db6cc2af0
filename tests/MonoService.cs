using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Tests
{
    /// <summary>
    /// A service of the solution hosted by mono-service, as the README starts it, with its event
    /// log kept as files.
    /// </summary>
    public sealed class MonoService : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "svc" + Guid.NewGuid().ToString("N"));
        private readonly string lockFile;
        private readonly string eventLog;

        public MonoService(string part, string name) : this(MonoProcess.Exe(part, name))
        {
        }

        public MonoService(string exe)
        {
            Directory.CreateDirectory(folder);
            lockFile = Path.Combine(folder, "lock");
            eventLog = Path.Combine(folder, "eventlog");
            // The event source is registered before the start, as the README does.
            Directory.CreateDirectory(Path.Combine(eventLog, "Application", Path.GetFileNameWithoutExtension(exe)));
            ProcessStartInfo info = new ProcessStartInfo("mono-service",
                "-l:" + lockFile + " -d:" + Path.GetDirectoryName(exe) + " " + exe);
            info.UseShellExecute = false;
            info.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + eventLog;
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            Process.Start(info).WaitForExit(10000);
        }

        /// <summary>
        /// Every entry the service wrote to its event log so far.
        /// </summary>
        public string EventLog
        {
            get
            {
                if (!Directory.Exists(eventLog)) return string.Empty;
                return string.Join("\n", Directory.GetFiles(eventLog, "*.log", SearchOption.AllDirectories)
                    .Select(f => { try { return File.ReadAllText(f); } catch (IOException) { return string.Empty; } }));
            }
        }

        public bool Running
        {
            get { return Pid() > 0 && Directory.Exists("/proc/" + Pid()); }
        }

        private int Pid()
        {
            try { return int.Parse(File.ReadAllText(lockFile).Trim()); }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Stops the service as `kill -TERM` does, and waits for its process to end.
        /// </summary>
        public void Stop()
        {
            int pid = Pid();
            if (pid == 0) return;
            Process.Start("kill", "-TERM " + pid).WaitForExit();
            // Not a child of this process, so its end is watched in /proc.
            if (!MonoProcess.Wait(() => !Directory.Exists("/proc/" + pid), 30000))
                Process.Start("kill", "-KILL " + pid).WaitForExit();
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
