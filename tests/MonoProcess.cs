/*
 * Launches a built program under mono with its standard streams redirected, and two background
 * threads copy stdout and stderr into one shared buffer. Tests type input with WriteLine and poll
 * that buffer with WaitFor until a condition holds or the timeout passes. Dispose kills the
 * process if it is still running. The assembly attribute turns off parallel test runs for the
 * whole test assembly, so tests do not run at the same time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A program of the solution started under mono as a user would, with its output gathered.
    /// </summary>
    public sealed class MonoProcess : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public static string Root
        {
            get
            {
                // Walks up from the folder of the test assembly until it finds a folder that holds
                // Directory.Build.props, and returns that folder.
                string dir = Path.GetDirectoryName(typeof(MonoProcess).Assembly.Location);
                while (!File.Exists(Path.Combine(dir, "Directory.Build.props")))
                    dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        public static string Exe(string part, string name)
        {
            // For example, Exe("stubs/CrestronControlSystem", "CrestronControlSystem") gives
            // <root>/stubs/CrestronControlSystem/bin/Debug/CrestronControlSystem.exe.
            return Path.Combine(Root, part, "bin", "Debug", name + ".exe");
        }

        public MonoProcess(string exe, string arguments = "", string workingDirectory = null)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "--debug \"" + exe + "\" " + arguments);
            info.UseShellExecute = false;
            info.RedirectStandardInput = true;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            // When no working directory is given, the program runs from the folder that holds its
            // exe.
            info.WorkingDirectory = workingDirectory ?? Path.GetDirectoryName(exe);
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            // A terminal's locale: Mono's console writes UTF-8 under it, whatever the runner's.
            info.EnvironmentVariables["LANG"] = "C.UTF-8";
            info.StandardOutputEncoding = info.StandardErrorEncoding = Encoding.UTF8;
            process = Process.Start(info);
            Read(process.StandardOutput);
            Read(process.StandardError);
        }

        private void Read(StreamReader reader)
        {
            Thread thread = new Thread(() =>
            {
                char[] buffer = new char[4096];
                int n;
                // Read returns 0 once the stream ends, and that ends the thread. The lock keeps
                // the appends of the two readers and the snapshot taken by Output from
                // interleaving.
                while ((n = reader.Read(buffer, 0, buffer.Length)) > 0)
                    lock (output) output.Append(buffer, 0, n);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public string Output
        {
            get { lock (output) return output.ToString(); }
        }

        public bool WaitFor(Func<string, bool> condition, int milliseconds = 20000)
        {
            return Wait(() => condition(Output), milliseconds);
        }

        public bool WaitFor(string text, int milliseconds = 20000)
        {
            return WaitFor(o => o.Contains(text), milliseconds);
        }

        public static bool Wait(Func<bool> condition, int milliseconds = 20000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            // The condition is polled every 50 ms, and the timeout is checked only after the
            // condition, so a condition that is already true returns true even with a zero
            // timeout.
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds) return false;
                Thread.Sleep(50);
            }
            return true;
        }

        public void WriteLine(string line)
        {
            // As a UTF-8 terminal types it, whatever the runner's console encoding.
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\n");
            process.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
            process.StandardInput.BaseStream.Flush();
        }

        public bool WaitForExit(int milliseconds = 10000)
        {
            return process.WaitForExit(milliseconds);
        }

        public void Dispose()
        {
            // Kill throws InvalidOperationException when there is no process to kill. That
            // exception is swallowed, so disposal does not fail in that case.
            try
            {
                if (!process.HasExited) process.Kill();
                process.WaitForExit(5000);
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
