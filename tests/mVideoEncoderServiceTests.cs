/*
 * Tests the video encoder service's parts against a local MySQL database and then the whole
 * service as a process. The status types are checked as value-like classes, and WMESession and the
 * service's stop and mail paths are checked for failure handling. ScheduleMonitor is driven
 * through delegates that supply schedule rows and record each hardware step, and
 * ScheduleTableAdapter is run against real schedule rows with and without its cache. The last test
 * runs the built service with a control-system stub and a mail-script stub, follows rows from
 * Waiting through Capturing to Done, checks the exact signals sent, and aborts a running capture
 * on stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using mVideoEncoderService;
using MySql.Data.MySqlClient;
using Xunit;

namespace Tests
{
    public class mVideoEncoderServiceTests
    {
        /// <summary>
        /// Every helper below opens a new connection for each statement with this string.
        /// </summary>
        private const string ConnectionString = "server=127.0.0.1;port=3306;database=mVideoEncoderService;user=guest;password=;";

        /// <summary>
        /// Returns LastInsertedId, which the callers use only after an INSERT, where it is the new
        /// schedule_id.
        /// </summary>
        private static long Execute(string sql)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                MySqlCommand command = new MySqlCommand(sql, connection);
                command.ExecuteNonQuery();
                return command.LastInsertedId;
            }
        }

        /// <summary>
        /// start is pasted in as SQL, so callers pass expressions such as NOW() + INTERVAL 5
        /// SECOND. length is a quoted time such as '00:00:05', which the adapter reads back as a
        /// five-second TimeSpan.
        /// </summary>
        private static long Row(string start, string length, int channel, int group, int type, string file)
        {
            return Execute("INSERT INTO schedule (date, length, title, channel_number, channel_group_id, channel_type_id, capture_filename) VALUES (" +
                start + ", '" + length + "', 'test', " + channel + ", " + group + ", " + type + ", '" + file + "')");
        }

        /// <summary>
        /// Reads capture_status as a string for the polls that wait for Waiting, Capturing, Done or
        /// Aborted.
        /// </summary>
        private static string Status(long id)
        {
            using (MySqlConnection connection = new MySqlConnection(ConnectionString))
            {
                connection.Open();
                return (string)new MySqlCommand("SELECT capture_status FROM schedule WHERE schedule_id = " + id, connection).ExecuteScalar();
            }
        }

        [Fact]
        public void StatusClassesCompareByValueWithStringsAndNull()
        {
            // The implicit conversion from a string builds a status equal to the named instance,
            // so == compares values, not references.
            ScheduleStatus waiting = "Waiting";
            Assert.True(waiting == ScheduleStatus.Waiting);
            Assert.True(waiting != ScheduleStatus.Done);
            Assert.True(waiting.Equals("Waiting"));
            Assert.False(waiting == null);
            Assert.False(waiting.Equals(null));
            Assert.Equal("Aborted", ScheduleStatus.Aborted.ToString());
            // ChannelType converts from an int in the same way: 2 equals Radio and 1 equals TV.
            Assert.True((ChannelType)2 == ChannelType.Radio);
            Assert.True(ChannelType.TV.Equals(1));
            Assert.True(ChannelType.TV != ChannelType.Radio);
            Assert.True(CaptureCardStatus.Waiting == "Waiting");
            Assert.True(CaptureCardStatus.Waiting != CaptureCardStatus.Capturing);
            Assert.True(SatelliteStatus.Capturing.Equals("Capturing"));
            Assert.False(SatelliteStatus.Waiting.Equals(null));
            Assert.True(ErrorCodes.DatabaseError == "DatabaseError");
            Assert.True(ErrorCodes.DatabaseError != ErrorCodes.MailError);

            // A null on the left compares without throwing.
            ScheduleStatus none = null;
            CaptureCardStatus unassigned = null;
            ChannelType noType = null;
            // none != null is false, so the operators treat two nulls as equal.
            Assert.False(none != null);
            Assert.True(none != ScheduleStatus.Done);
            Assert.False(unassigned == CaptureCardStatus.Waiting);
            Assert.False(noType == ChannelType.TV);
            // Equal values are equal keys.
            Assert.Contains(ScheduleStatus.Waiting, new HashSet<ScheduleStatus> { ScheduleStatus.Waiting });
            Assert.Contains(CaptureCardStatus.Waiting, new HashSet<CaptureCardStatus> { CaptureCardStatus.Waiting });
            Assert.Contains(SatelliteStatus.Waiting, new HashSet<SatelliteStatus> { SatelliteStatus.Waiting });
            Assert.Contains(ChannelType.Radio, new HashSet<ChannelType> { ChannelType.Radio });
            Assert.Contains(ErrorCodes.MailError, new HashSet<ErrorCodes> { ErrorCodes.MailError });
        }

        [Fact]
        public void ASessionRefusesASecondCaptureAndAFailedLoadStaysInsideItsConstructor()
        {
            // A null configuration must not throw out of the constructor.
            new WMESession(null);
            string folder = Path.Combine(Path.GetTempPath(), "wme" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // The session writes its capture file into outputPath under a name that starts
                // with the schedule's captureFileName, which is how the folder shows which capture
                // started.
                WMESession session = new WMESession(new StreamConfigElement { fileName = "S.wme", outputPath = folder, outputNumber = 1 });
                List<string> errors = new List<string>();
                session.OnError += (message, code, e) => { lock (errors) errors.Add(message); };
                session.OnWarning += (message, code, trace) => { };
                Scheduler first = new Scheduler { captureFileName = "first" };
                session.startCapture(first);
                // The second start is refused while the first is capturing: scheduleLine stays the
                // first schedule, no second file appears, and OnError receives the refusal
                // message.
                session.startCapture(new Scheduler { captureFileName = "second" });
                Assert.Same(first, session.scheduleLine);
                Assert.StartsWith("first", Path.GetFileName(Directory.GetFiles(folder).Single()));
                lock (errors) Assert.Contains("The session is allready capturing.", errors);
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AStopAfterAFailedStartAndAMailScriptThatHangsUpEndWithoutThrowingOrHanging()
        {
            // OnStop is not public, so it is reached by reflection on a service that was never
            // started. Any exception inside it would surface from Invoke and fail the test.
            mVideoEncoder service = new mVideoEncoder();
            typeof(mVideoEncoder).GetMethod("OnStop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, null);

            // Port 0 binds any free port, which is then handed to the service as mailScript_port.
            TcpListener script = new TcpListener(IPAddress.Loopback, 0);
            script.Start();
            try
            {
                // Replacing the private settings field makes sendMail connect to this listener.
                typeof(mVideoEncoder).GetField("settings", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(service,
                    new System.Collections.Specialized.NameValueCollection { { "mailScript_host", "127.0.0.1" }, { "mailScript_port", ((IPEndPoint)script.LocalEndpoint).Port.ToString() } });
                MethodInfo sendMail = typeof(mVideoEncoder).GetMethod("sendMail", BindingFlags.NonPublic | BindingFlags.Instance);
                // sendMail runs on a pool task because this thread has to accept its connection.
                Task mail = Task.Run(() => sendMail.Invoke(service, new object[] { "S", "B", new List<string> { "a@example.org" } }));
                using (TcpClient connection = script.AcceptTcpClient())
                {
                    // One read takes the request. The reply is only a 500 status line, and the
                    // connection is then closed with no headers or body.
                    connection.GetStream().Read(new byte[4096], 0, 4096);
                    byte[] status = System.Text.Encoding.ASCII.GetBytes("HTTP/1.1 500 Oops\r\n");
                    connection.GetStream().Write(status, 0, status.Length);
                }
                // sendMail must return within five seconds of the hang-up. If it threw, Wait would
                // rethrow and fail the test.
                Assert.True(mail.Wait(5000));
            }
            finally
            {
                script.Stop();
            }
        }

        [Fact]
        public void ADelayedCaptureThatFailsToStartIsNotRetriedAndStopsGoOn()
        {
            // session -1, the value the adapter gives table rows, leaves the card to the monitor.
            // The date four seconds ahead makes this a delayed capture.
            Scheduler delayed = new Scheduler { scheduleId = 9, session = -1, channelGroup = 1, date = DateTime.Now.AddSeconds(4), length = TimeSpan.FromMinutes(1) };
            int starts = 0, stopPasses = 0, passes = 0;
            ScheduleMonitor monitor = new ScheduleMonitor();
            monitor.OnStartStreaming += output => { };
            monitor.OnStopStreaming += output => { };
            monitor.OnFinishLoading += () => { };
            monitor.OnFinishStopping += () => { };
            monitor.OnError += (message, code, e) => { };
            monitor.OnWarning += (message, code, trace) => { };
            monitor.OnChangeChannel += schedule => { };
            // Every start attempt is counted and then throws.
            monitor.OnStartCapturing += (input, output, schedule) => { System.Threading.Interlocked.Increment(ref starts); throw new InvalidOperationException("no encoder"); };
            monitor.OnStopCapturing += (input, output) => { };
            // Only the first pass offers the row, so a second start could come only from the
            // monitor itself trying the delayed capture again.
            monitor.OnShouldStartCapturing += () => ++passes == 1 ? new List<Scheduler> { delayed } : new List<Scheduler>();
            monitor.OnShouldStopCapturing += () =>
            {
                // Stop passes are counted only after the failed start, so two of them show the
                // stop loop still running after it.
                if (System.Threading.Volatile.Read(ref starts) > 0) System.Threading.Interlocked.Increment(ref stopPasses);
                return new List<Scheduler>();
            };
            // One waiting satellite in group 1 is enough for the row's group.
            monitor.Open(ConnectionString, new List<Satellite> { new Satellite { number = 1, group_id = 1, status = SatelliteStatus.Waiting } });
            try
            {
                Assert.True(MonoProcess.Wait(() => System.Threading.Volatile.Read(ref stopPasses) >= 2, 10000));
                // By the second stop pass after the failure, the start count is still one.
                Assert.Equal(1, System.Threading.Volatile.Read(ref starts));
            }
            finally
            {
                monitor.Close();
            }
        }

        [Fact]
        public void ScheduleMonitorTakesFreeCardsAndSatellitesByGroupNamedSessionsDelaysAndStops()
        {
            // Builds a one-minute row due at now plus the given seconds; a negative value means it
            // is already due.
            Func<int, int, int, int, Scheduler> line = (id, session, group, seconds) => new Scheduler
            {
                scheduleId = id, session = session, channelGroup = group, date = DateTime.Now.AddSeconds(seconds), length = TimeSpan.FromMinutes(1)
            };
            // groupTwo is due now in group 2, and named is due now and asks for session 2. delayed
            // falls due in two seconds in group 1, and noCard is thirty seconds ahead in group 2.
            Scheduler groupTwo = line(1, -1, 2, -1), named = line(2, 2, 1, -1), delayed = line(3, -1, 1, 2), noCard = line(4, -1, 2, 30);
            // Satellites 1 and 2 serve group 1, and satellite 3 serves group 2.
            List<Satellite> satellites = new List<Satellite>
            {
                new Satellite { number = 1, group_id = 1, status = SatelliteStatus.Waiting },
                new Satellite { number = 2, group_id = 1, status = SatelliteStatus.Waiting },
                new Satellite { number = 3, group_id = 2, status = SatelliteStatus.Waiting }
            };
            List<string> events = new List<string>();
            Action<string> add = e => { lock (events) events.Add(e); };
            int passes = 0;
            bool stopSent = false;
            ScheduleMonitor monitor = new ScheduleMonitor();
            monitor.OnStartStreaming += output => add("stream " + output);
            monitor.OnStopStreaming += output => add("stop stream " + output);
            monitor.OnFinishLoading += () => add("loaded");
            monitor.OnFinishStopping += () => add("stopped");
            monitor.OnError += (message, code, e) => add("error " + message);
            monitor.OnWarning += (message, code, trace) => add("warning " + message);
            monitor.OnChangeChannel += schedule => add("channel " + schedule.scheduleId + " sat " + schedule.satelliteNumber);
            monitor.OnStartCapturing += (input, output, schedule) => add("capture " + schedule.scheduleId + " sat " + input + " card " + output);
            monitor.OnStopCapturing += (input, output) => add("stop sat " + input + " card " + output);
            // The first pass offers all four rows, and passes two and three offer noCard again, so
            // a repeated row must not warn a second time. Later passes offer nothing.
            monitor.OnShouldStartCapturing += () => ++passes == 1 ? new List<Scheduler> { groupTwo, named, delayed, noCard } : passes < 4 ? new List<Scheduler> { noCard } : new List<Scheduler>();
            monitor.OnShouldStopCapturing += () =>
            {
                // After capture 3 has started, groupTwo is sent for stopping exactly once.
                lock (events)
                    if (stopSent || !events.Contains("capture 3 sat 1 card 3")) return new List<Scheduler>();
                stopSent = true;
                return new List<Scheduler> { groupTwo };
            };
            monitor.Open(ConnectionString, satellites);
            // Waits for the stop of groupTwo, which ran on satellite 3 and card 1, and for a fifth
            // start pass, so every repeated noCard offer is already behind.
            Assert.True(MonoProcess.Wait(() => { lock (events) return events.Contains("stop sat 3 card 1") && passes > 4; }, 15000), string.Join("\n", events));
            monitor.Close();
            lock (events)
            {
                // Open streams cards 1 to 3 and reports loaded before any capture.
                Assert.Equal(new[] { "stream 1", "stream 2", "stream 3", "loaded" }, events.Take(4));
                // Rows are handled in the order offered. groupTwo gets group 2's satellite 3 and
                // card 1, and named gets satellite 2 and card 2. delayed has its channel changed
                // on satellite 1 straight away, but, as the next check shows, it is captured on
                // card 3 only later, when it falls due.
                Assert.Equal(new[] { "channel 1 sat 3", "capture 1 sat 3 card 1", "channel 2 sat 2", "capture 2 sat 2 card 2", "channel 3 sat 1" }, events.Skip(4).Take(5));
                // noCard's warning names its row and a free card, and it appears once across all
                // three offers.
                Assert.Single(events, e => e.StartsWith("warning") && e.Contains("schedule 4") && e.Contains("free card"));
                Assert.True(events.IndexOf("capture 3 sat 1 card 3") > events.IndexOf("channel 3 sat 1"));
                // Close ends every capture and stream and reports stopped as the last event.
                Assert.Equal("stopped", events.Last());
                Assert.DoesNotContain(events, e => e.StartsWith("error"));
            }
        }

        [Fact]
        public void ScheduleTableAdapterCachesWaitingRowsAndHandsOverStartedOnesToStop()
        {
            // soon started three seconds ago and lasts five, so it is due to start now and due to
            // stop about two seconds later. later is an hour ahead, and done is marked Done.
            long soon = Row("NOW() - INTERVAL 3 SECOND", "00:00:05", 1, 1, 1, "soon");
            long later = Row("NOW() + INTERVAL 1 HOUR", "00:10:00", 1, 1, 1, "later");
            long done = Row("NOW()", "00:10:00", 1, 1, 1, "done");
            Execute("UPDATE schedule SET capture_status = 'Done' WHERE schedule_id = " + done);
            ScheduleTableAdapter adapter = new ScheduleTableAdapter();
            List<string> warnings = new List<string>();
            adapter.OnWarning += (message, code, trace) => warnings.Add(message);
            try
            {
                adapter.Open();
                // Open fills the cache in the background, so size() is polled until rows arrive.
                Assert.True(MonoProcess.Wait(() => adapter.size() > 0, 5000));
                List<Scheduler> start = adapter.ShouldStartCapturing();
                Scheduler row = start.Single(s => s.scheduleId == soon);
                Assert.Equal(new object[] { "soon", TimeSpan.FromSeconds(5), 1, "Waiting" }, new object[] { row.captureFileName, row.length, row.channelNumber, row.captureStatus.ToString() });
                Assert.DoesNotContain(start, s => s.scheduleId == later || s.scheduleId == done);
                // Nothing has been started yet, so nothing is due to stop.
                Assert.Empty(adapter.ShouldStopCapturing());

                // StartCapture takes soon out of the start list and leaves it to be offered for
                // stopping once its length has run out.
                adapter.StartCapture((int)soon);
                Assert.DoesNotContain(adapter.ShouldStartCapturing(), s => s.scheduleId == soon);
                // soon runs out about two seconds after it was inserted, so the stop list offers
                // it within the wait.
                Assert.True(MonoProcess.Wait(() => adapter.ShouldStopCapturing().Any(s => s.scheduleId == soon), 5000));
                // A row is handed over for stopping only once; the next call no longer returns it.
                Assert.Empty(adapter.ShouldStopCapturing());
                Assert.Empty(warnings);
            }
            finally
            {
                adapter.Close();
                Execute("DELETE FROM schedule WHERE schedule_id IN (" + soon + ", " + later + ", " + done + ")");
            }
        }

        [Fact]
        public void WithoutTheCacheTheScheduleTableGivesWholeRowsToStartAndStop()
        {
            long soon = Row("NOW() - INTERVAL 3 SECOND", "00:00:05", 5, 2, 2, "nocache");
            ScheduleTableAdapter adapter = new ScheduleTableAdapter();
            // With the private useCache field set to false, the adapter is used without calling
            // Open.
            typeof(ScheduleTableAdapter).GetField("useCache", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(adapter, false);
            List<string> warnings = new List<string>();
            adapter.OnWarning += (message, code, trace) => warnings.Add(message);
            try
            {
                Scheduler row = adapter.ShouldStartCapturing().Single(s => s.scheduleId == soon);
                // A row from the table comes back with session -1 and with its channel, group and
                // type exactly as inserted.
                Assert.Equal(new object[] { "nocache", TimeSpan.FromSeconds(5), 5, 2, 2, -1 },
                    new object[] { row.captureFileName, row.length, row.channelNumber, row.channelGroup, row.channelTypeId, row.session });
                // Marking the row Capturing and moving its start ten seconds back makes it overdue
                // by about eight seconds, so it is offered for stopping with the shifted date.
                Execute("UPDATE schedule SET capture_status = 'Capturing', date = date - INTERVAL 10 SECOND WHERE schedule_id = " + soon);
                Scheduler stop = adapter.ShouldStopCapturing().Single(s => s.scheduleId == soon);
                Assert.Equal(new object[] { row.date.AddSeconds(-10), TimeSpan.FromSeconds(5), "nocache", 2 }, new object[] { stop.date, stop.length, stop.captureFileName, stop.channelTypeId });
                Assert.Empty(warnings);
            }
            finally
            {
                Execute("DELETE FROM schedule WHERE schedule_id = " + soon);
            }
        }

        [Fact]
        public void TheServiceStreamsCapturesTvAndRadioThroughTheControlSystemWarnsOnceAndAbortsOnStop()
        {
            // The service runs from a copy of its build folder with its config edited as text, and
            // each Replace takes effect only if that exact text is in the copied config.
            string root = Path.Combine(Path.GetTempPath(), "venc" + Guid.NewGuid().ToString("N"));
            string captures = Path.Combine(root, "captures");
            Directory.CreateDirectory(captures);
            string bin = Path.GetDirectoryName(MonoProcess.Exe("mVideoEncoderService", "mVideoEncoderService"));
            foreach (string file in Directory.GetFiles(bin))
                File.Copy(file, Path.Combine(root, Path.GetFileName(file)));
            int mailPort = 40090;
            string config = Path.Combine(root, "mVideoEncoderService.exe.config");
            string text = File.ReadAllText(config);
            // cacheSize goes from 30 to 2 and changeChannelBeforeCapture from 10 to 3. The capture
            // and session folders move under root, and port 8090 becomes the mail port.
            text = text.Replace("\"cacheSize\" value=\"30\"", "\"cacheSize\" value=\"2\"").Replace("\"changeChannelBeforeCapture\" value=\"10\"", "\"changeChannelBeforeCapture\" value=\"3\"")
                .Replace("\"8090\"", "\"" + mailPort + "\"").Replace("/tmp/mVideoEncoder/captures", captures).Replace("/tmp/mVideoEncoder/sessions", root);
            File.WriteAllText(config, text);

            // INSERT IGNORE leaves existing satellites as they are. Satellites 1 and 2 serve group
            // 1, and satellite 3 serves group 2.
            Execute("INSERT IGNORE INTO satellites (number, group_id) VALUES (1, 1), (2, 1), (3, 2)");
            // tv and radio are due in five seconds, last three seconds and share group 1, with
            // types 1 and 2. unplaceable asks for group 9, which no satellite serves.
            long tv = Row("NOW() + INTERVAL 5 SECOND", "00:00:03", 27, 1, 1, "tv");
            long radio = Row("NOW() + INTERVAL 5 SECOND", "00:00:03", 5, 1, 2, "radio");
            long unplaceable = Row("NOW() + INTERVAL 12 SECOND", "00:00:03", 4, 9, 1, "nosatellite");
            // Stays 0 until the aborted row is inserted, so the finally block can always name it,
            // and 0 matches no row.
            long aborted = 0;
            try
            {
                using (MonoProcess controlSystem = new MonoProcess(MonoProcess.Exe("stubs/CrestronControlSystem", "CrestronControlSystem"), "41794"))
                using (MonoProcess mail = new MonoProcess(MonoProcess.Exe("stubs/MailScript", "MailScript"), mailPort.ToString()))
                {
                    // Both stubs must be listening before the service starts.
                    Assert.True(controlSystem.WaitFor("listening") && mail.WaitFor("listening"));
                    using (MonoService service = new MonoService(Path.Combine(root, "mVideoEncoderService.exe")))
                    {
                        // Waits for two streaming messages in the event log, then for both rows to
                        // reach Capturing and then Done within thirty seconds.
                        Assert.True(MonoProcess.Wait(() => Regex.Matches(service.EventLog, "has started streaming").Count == 2), service.EventLog);
                        Assert.True(MonoProcess.Wait(() => Status(tv) == "Capturing" && Status(radio) == "Capturing"), service.EventLog);
                        Assert.True(MonoProcess.Wait(() => Status(tv) == "Done" && Status(radio) == "Done", 30000), service.EventLog);
                        // The mail reaches the stub after both captures, and the stub's output
                        // holds its subject and recipient.
                        Assert.True(mail.WaitFor("Subject: mVideoEncoderService TV Switch"), mail.Output + service.EventLog);
                        Assert.Contains("To: operator@example.org", mail.Output);
                        // Each captured row leaves one .wmv file.
                        Assert.Equal(2, Directory.GetFiles(captures, "*.wmv").Length);
                        // The warning names the row and either reason, and the count must stay at
                        // one while the row, still Waiting, comes up again during the three-second
                        // pause.
                        string warning = "schedule " + unplaceable + "\\. The service could not find a free (card|satellite)";
                        Assert.True(MonoProcess.Wait(() => Status(unplaceable) == "Waiting" && Regex.IsMatch(service.EventLog, warning)), service.EventLog);
                        System.Threading.Thread.Sleep(3000);
                        Assert.Equal(1, Regex.Matches(service.EventLog, warning).Count);

                        // Each row's channel change (touch screen lock, input, digits, unlock, IR lock; the
                        // TV/Radio key before the radio row's digits on Sat2) arrives as one unbroken run,
                        // and its routing (four analog values, then pulses 101 and 102) as one unbroken run
                        // after it, however the two rows interleave: the first pass may find them due or
                        // still ahead. The IR unlocks and the switch back come after the captures.
                        string[] received = controlSystem.Output.Split('\n').Select(l => l.Trim()).Where(l => l.EndsWith("True") || l.StartsWith("analog")).ToArray();
                        string[] tvChange = { "digital 99 = True", "digital 31 = True", "digital 12 = True", "digital 17 = True", "digital 100 = True", "digital 111 = True" };
                        string[] tvRouting = { "analog 1 = 1", "analog 2 = 1", "analog 3 = 1", "analog 4 = 1", "digital 101 = True", "digital 102 = True" };
                        string[] radioChange = { "digital 99 = True", "digital 32 = True", "digital 8 = True", "digital 100 = True", "digital 99 = True", "digital 32 = True", "digital 15 = True", "digital 100 = True", "digital 112 = True" };
                        string[] radioRouting = { "analog 1 = 2", "analog 2 = 2", "analog 3 = 2", "analog 4 = 2", "digital 101 = True", "digital 102 = True" };
                        List<string[]> left = new List<string[]> { tvChange, tvRouting, radioChange, radioRouting };
                        // Matches the four runs in order from the front, taking at each position
                        // any remaining run that fits, but a routing run only after its channel
                        // change has been matched. If received starts with tvChange, position
                        // moves to 6, and then either tvRouting or radioChange may match next. A
                        // run that fits nowhere fails with the position and the whole list.
                        for (int position = 0; left.Count > 0; )
                        {
                            string[] run = left.FirstOrDefault(r => !left.Contains(r == tvRouting ? tvChange : r == radioRouting ? radioChange : null)
                                && received.Skip(position).Take(r.Length).SequenceEqual(r));
                            Assert.True(run != null, "at " + position + ": " + string.Join(", ", received));
                            left.Remove(run);
                            position += run.Length;
                        }
                        // Only the presence of these two signals is checked, not their position.
                        Assert.Contains("digital 131 = True", received);
                        Assert.Contains("digital 132 = True", received);

                        // A radio capture running at the stop, with the mail script gone: the stop
                        // goes on without its mail.
                        aborted = Row("NOW()", "00:10:00", 3, 2, 2, "aborted");
                        Assert.True(MonoProcess.Wait(() => Status(aborted) == "Capturing" && Directory.GetFiles(captures, "aborted*.wmv").Length == 1), service.EventLog);
                        // Disposing the mail stub first means the mail sent on stop has nowhere to
                        // go.
                        mail.Dispose();
                        service.Stop();
                        // The stop marks the running row Aborted even without its mail.
                        Assert.True("Aborted" == Status(aborted), service.EventLog);
                        string capture = Directory.GetFiles(captures, "aborted*.wmv").Single();
                        // The capture file left behind ends up holding the text "capture stopped".
                        Assert.Contains("capture stopped", File.ReadAllText(capture));
                    }
                }
            }
            finally
            {
                // aborted may still be 0 here, which matches no row.
                Execute("DELETE FROM schedule WHERE schedule_id IN (" + tv + ", " + radio + ", " + unplaceable + ", " + aborted + ")");
                Directory.Delete(root, true);
            }
        }
    }
}
