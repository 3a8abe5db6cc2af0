/*
 * Tests the file monitor's configuration section and its FileMover. Each test writes a temporary
 * config holding an InputsOutputs section, reads it back through ConfigurationManager, and builds
 * one mover per input that is given every output. It then enables monitoring, drops files, and
 * polls until the expected files or events appear. Outputs are either folders, copied flat or as a
 * tree relative to the input path, or process commands with placeholders for the input file. The
 * last test runs the built service from its own folder, watches the status program's counters, and
 * reads its event log.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using mFileMonitorService;
using Xunit;

namespace Tests
{
    public class mFileMonitorServiceTests : IDisposable
    {
        /// <summary>
        /// Each test gets a fresh folder, because xUnit creates one instance per test. Dispose
        /// removes the folder together with everything the movers wrote into it.
        /// </summary>
        private readonly string root = Path.Combine(Path.GetTempPath(), "fmon" + Guid.NewGuid().ToString("N"));

        public mFileMonitorServiceTests()
        {
            Directory.CreateDirectory(Path.Combine(root, "in", "sub"));
            Directory.CreateDirectory(Path.Combine(root, "other"));
        }

        public void Dispose()
        {
            Directory.Delete(root, true);
        }

        private string P(string relative)
        {
            return Path.Combine(root, relative);
        }

        /// <summary>
        /// A configuration file holding the InputsOutputs section as the service's does.
        /// </summary>
        private string Config(string inputs, string outputs, string appSettings = "")
        {
            // Every call overwrites the same test.config in root, so a section must be read before
            // Config is called again.
            string file = P("test.config");
            File.WriteAllText(file, "<?xml version='1.0'?><configuration><configSections>" +
                "<section name='InputsOutputs' type='mFileMonitorService.InputsOutputs, mFileMonitorService' /></configSections>" +
                "<appSettings>" + appSettings + "</appSettings>" +
                "<InputsOutputs><inputs>" + inputs + "</inputs><outputs>" + outputs + "</outputs></InputsOutputs></configuration>");
            return file;
        }

        private InputsOutputs Section(string inputs, string outputs)
        {
            ExeConfigurationFileMap map = new ExeConfigurationFileMap { ExeConfigFilename = Config(inputs, outputs) };
            return (InputsOutputs)ConfigurationManager.OpenMappedExeConfiguration(map, ConfigurationUserLevel.None).GetSection("InputsOutputs");
        }

        /// <summary>
        /// Runs drop with monitoring on and waits up to ten seconds for done. The handlers add
        /// events from other threads, so done is checked under the events lock. On a timeout the
        /// collected events become the failure message. The movers are disposed in finally so their
        /// monitoring stops even when the wait fails.
        /// </summary>
        private List<string> Run(InputsOutputs section, Action drop, Func<List<string>, bool> done)
        {
            List<string> events = new List<string>();
            // Every mover receives all outputs, and each output's InputNames decides whether it
            // applies to that mover's input.
            Output[] outputs = section.Outputs.Cast<Output>().ToArray();
            List<FileMover> movers = section.Inputs.Cast<Input>().Select(input => new FileMover(input, outputs)).ToList();
            try
            {
                foreach (FileMover mover in movers)
                {
                    mover.OnFilesystemError += e => { lock (events) events.Add("error " + e.Message); };
                    mover.OnProcessingError += e => { lock (events) events.Add("processing error " + e.Message); };
                    mover.OnInputFileProcessed += (path, process, arguments, code, output, error) => { lock (events) events.Add("processed " + process + " " + arguments + " " + code); };
                    // Handlers are attached before monitoring is enabled so that no event from the
                    // first file is missed.
                    mover.MonitoringEnabled = true;
                }
                drop();
                Assert.True(MonoProcess.Wait(() => { lock (events) return done(events); }, 10000), string.Join("\n", events));
            }
            finally
            {
                movers.ForEach(m => m.Dispose());
            }
            return events;
        }

        [Fact]
        public void TheSectionGivesInputsAndOutputsAndFilesAreCopiedFlatOrAsATree()
        {
            // Input "one" takes any file under in, including subfolders, and moves it. Input
            // "kept" takes only .txt files from other and leaves them in place.
            InputsOutputs section = Section(
                "<add name='one' path='" + P("in") + "' includeSubFolders='true' />" +
                "<add name='kept' path='" + P("other") + "' filter='*.txt' keepOriginal='true' />",
                "<add path='" + P("flat") + "' />" +
                "<add path='" + P("tree") + "' copyTree='true' inputNames='one, kept' />" +
                "<add path='" + P("onlykept") + "' inputNames='kept' />");
            Input[] inputs = section.Inputs.Cast<Input>().ToArray();
            Assert.Equal(new[] { "one", "kept" }, inputs.Select(i => i.Name));
            Assert.Equal(new[] { "*.*", "*.txt" }, inputs.Select(i => i.Filter));
            Assert.Equal(new[] { true, false }, inputs.Select(i => i.IncludeSubFolders));
            Assert.Equal(new[] { false, true }, inputs.Select(i => i.KeepOriginal));
            Output[] outputs = section.Outputs.Cast<Output>().ToArray();
            // An output without inputNames takes every input, which shows as "*". A
            // comma-separated list is split into trimmed names.
            Assert.Equal(new[] { "*" }, outputs[0].InputNames);
            Assert.Equal(new[] { "one", "kept" }, outputs[1].InputNames);
            Assert.True(outputs[1].CopyTree);

            Run(section, () =>
            {
                File.WriteAllText(P("in/sub/a.dat"), "a");
                File.WriteAllText(P("other/b.txt"), "b");
            }, events => File.Exists(P("onlykept/b.txt")) && File.Exists(P("tree/sub/a.dat")) && !File.Exists(P("in/sub/a.dat")));
            Assert.Equal("a", File.ReadAllText(P("flat/a.dat")));
            Assert.Equal("b", File.ReadAllText(P("flat/b.txt")));
            Assert.True(File.Exists(P("tree/b.txt")));
            Assert.True(File.Exists(P("other/b.txt")));
            // onlykept names only "kept", so a.dat from "one" never reaches it.
            Assert.False(File.Exists(P("onlykept/a.dat")));
        }

        [Fact]
        public void ProcessOutputsRunTheirCommandWithPlaceholdersAndWriteOutputOrError()
        {
            // keepOriginal keeps c.log in place so that every process output can still read it.
            // For in/sub/c.log the placeholders expand as follows: input-file is c.log, and
            // input-file-no-ext is c. input-extension is .log with its dot, hence the file name
            // c-.log. input-relative-path is sub/c.log, and input-directory is the full in/sub
            // path.
            InputsOutputs section = Section("<add name='one' path='" + P("in") + "' includeSubFolders='true' keepOriginal='true' />",
                "<add path='process:///bin/cp %input-path% " + P("copies") + "/%input-file-no-ext%-%input-extension%' />" +
                "<add path='process-output-to-file://" + P("out") + "/%input-file%.txt /bin/echo %input-relative-path% %input-directory% %input-file%' />" +
                "<add path='process-error-to-file://" + P("err") + "/%input-file%.txt /bin/ls " + P("missing") + "' />" +
                "<add path='process:///nonexistent/command' />");
            // cp does not create its target folder, whereas the out and err folders are never
            // created here and must be made by the to-file outputs.
            Directory.CreateDirectory(P("copies"));
            List<string> events = Run(section, () => File.WriteAllText(P("in/sub/c.log"), "c"),
                seen => File.Exists(P("err/c.log.txt")) && File.Exists(P("copies/c-.log")) && seen.Any(e => e.StartsWith("processing error")));
            Assert.Equal("c", File.ReadAllText(P("copies/c-.log")));
            // echo ends its line with a newline, and the output file keeps it.
            Assert.Equal(Path.Combine("sub", "c.log") + " " + P("in/sub") + " c.log\n", File.ReadAllText(P("out/c.log.txt")));
            Assert.Contains("missing", File.ReadAllText(P("err/c.log.txt")));
            // ls on a missing path exits with a non-zero code, and that exit code is the last word
            // of the processed event.
            lock (events) Assert.Contains(events, e => e.StartsWith("processed /bin/ls ") && !e.EndsWith(" 0"));
        }

        [Fact]
        public void AFailedOutputKeepsTheOriginalAndAProcessFillingStandardErrorEnds()
        {
            // A plain file named blocker means blocker/out cannot be created as a folder, so that
            // output fails.
            File.WriteAllText(P("blocker"), "a file where a folder should be");
            InputsOutputs section = Section("<add name='one' path='" + P("in") + "' />",
                "<add path='process:///bin/sh -c \"head -c 300000 /dev/zero &gt;&amp;2; echo done\"' />" +
                "<add path='" + P("blocker/out") + "' />");
            // The shell writes 300000 bytes to standard error before its echo. The processed event
            // with code 0 shows the process was able to finish. That can only happen if its error
            // output is drained while it runs.
            Run(section, () => File.WriteAllText(P("in/e.txt"), "e"),
                events => events.Any(e => e.StartsWith("processed /bin/sh ") && e.EndsWith(" 0")) && events.Any(e => e.StartsWith("error ")));
            // The pause gives the mover time to delete the input, if it were going to, before the
            // test checks that the file is still there.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal("e", File.ReadAllText(P("in/e.txt")));
        }

        [Fact]
        public void AFileOutsideTheInputPathIsAnError()
        {
            // The input path ends with a slash. With that path the mover reports the new file as
            // not belonging to the input and copies nothing.
            InputsOutputs section = Section("<add name='one' path='" + P("in") + "/' />", "<add path='" + P("flat") + "' />");
            Run(section, () => File.WriteAllText(P("in/d.txt"), "d"), events => events.Any(e => e.Contains("does not belong to")));
            Assert.False(File.Exists(P("flat/d.txt")));
        }

        [Fact]
        public void TheServiceCopiesNewFilesRunsProcessesAndReportsItsCounters()
        {
            // The service runs from a copy of its build folder so that its config file can be
            // replaced without touching the build output.
            string bin = Path.GetDirectoryName(MonoProcess.Exe("mFileMonitorService", "mFileMonitorService"));
            string service = P("service");
            Directory.CreateDirectory(service);
            foreach (string file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(service, Path.GetFileName(file)));
            // Config writes test.config in root, which is then copied over the service's own
            // config with reportStatus set to true.
            File.Copy(Config("<add name='one' path='" + P("in") + "' includeSubFolders='true' />",
                "<add path='" + P("flat") + "' /><add path='" + P("tree") + "' copyTree='true' />" +
                "<add path='process-output-to-file://" + P("out") + "/%input-file%.txt /bin/cat %input-path%' />" +
                "<add path='process:///bin/false' />",
                "<add key='reportStatus' value='true' />"), Path.Combine(service, "mFileMonitorService.exe.config"), true);

            using (MonoProcess status = new MonoProcess(MonoProcess.Exe("mFileMonitorStatus", "mFileMonitorStatus")))
            using (MonoService monitor = new MonoService(Path.Combine(service, "mFileMonitorService.exe")))
            {
                // The file is written only after the status output shows ThreadMonitor at 1, so
                // the service is already running when the file is dropped.
                Assert.True(status.WaitFor("ThreadMonitor       :     1"), status.Output + monitor.EventLog);
                File.WriteAllText(P("in/sub/e.txt"), "e");
                Assert.True(MonoProcess.Wait(() => File.Exists(P("tree/sub/e.txt")) && File.Exists(P("out/e.txt.txt")) && !File.Exists(P("in/sub/e.txt"))), monitor.EventLog);
                Assert.Equal("e", File.ReadAllText(P("flat/e.txt")));
                Assert.True(MonoProcess.Wait(() => File.ReadAllText(P("out/e.txt.txt")) == "e"));
                // One new file gives one CreatedFiles and, once it is moved, one DeletedFiles. The
                // single error comes from /bin/false, whose name the event log also shows.
                Assert.True(status.WaitFor("CreatedFiles        :     1"), status.Output);
                Assert.True(status.WaitFor("DeletedFiles        :     1"), status.Output);
                Assert.True(status.WaitFor("Errors              :     1"), status.Output);
                Assert.Contains("/bin/false", monitor.EventLog);
            }
        }
    }
}
