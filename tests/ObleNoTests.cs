/*
 * Covers the ObleNo console, diagnostics, IO, Net and Xml helpers. CaptureConsole swaps
 * Console.Out for a StringWriter around an action and returns the non-empty lines written, which
 * the console and trace tests compare. The web test serves its pages from HttpServer, and the
 * file-monitor test watches a fresh temporary folder.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Linq;
using System.Xml.XPath;
using ObleNo.Console;
using ObleNo.Diagnostics;
using ObleNo.IO;
using ObleNo.Net;
using ObleNo.Xml;
using Xunit;

namespace Tests
{
    public class ObleNoTests
    {
        private static string[] CaptureConsole(Action action)
        {
            // The original writer is restored in finally, so a throwing action does not leave
            // Console.Out redirected for later tests. Empty lines are dropped, so a bare newline
            // adds no entry.
            TextWriter original = Console.Out;
            StringWriter captured = new StringWriter();
            Console.SetOut(captured);
            try { action(); }
            finally { Console.SetOut(original); }
            return captured.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void SynchronizedConsoleWritesBlocksInOrderAndRestoresColours()
        {
            ConsoleColor before = Console.ForegroundColor;
            string[] lines = CaptureConsole(() =>
            {
                // The expected lines show that Write puts both blocks on one line, ended by
                // WriteLine(""), while WriteLine with an array puts each block on its own line.
                SynchronizedConsole.Write(new[]
                {
                    new SynchronizedConsole.MessageBlock("one ", ConsoleColor.Red, ConsoleColor.Black),
                    new SynchronizedConsole.MessageBlock("two", ConsoleColor.Green, ConsoleColor.Black)
                });
                SynchronizedConsole.WriteLine("");
                SynchronizedConsole.WriteLine(new[]
                {
                    new SynchronizedConsole.MessageBlock("three", ConsoleColor.Red, ConsoleColor.Black),
                    new SynchronizedConsole.MessageBlock("four", ConsoleColor.Red, ConsoleColor.Black)
                });
            });
            Assert.Equal(new[] { "one two", "three", "four" }, lines);
            // The foreground colour after writing must equal the colour from before.
            Assert.Equal(before, Console.ForegroundColor);
        }

        [Fact]
        public void CounterSetCountsPresentAndAbsentNamesAndCopiesAreSnapshots()
        {
            CounterSet counters = new CounterSet();
            // Counter a goes to 2, then 3, is set to 10 and then decremented to 9. Counter b
            // starts absent, and Decrement by 3 gives -3.
            counters.Increment("a", 2);
            counters.Increment("a");
            counters.Decrement("b", 3);
            // Set on a name that is not present does not add it, as the checks on c below show,
            // and Get returns 0 for that name.
            counters.Set("c", 9);
            counters.Set("a", 10);
            counters.Decrement("a");
            // The copy taken when a is 9 keeps that value after the live counter moves to 10.
            System.Collections.Hashtable copy = counters.GetCountersCopy();
            counters.Increment("a");
            Assert.Equal(9, (int)copy["a"]);
            Assert.Equal(10, counters.Get("a"));
            Assert.Equal(-3, counters.Get("b"));
            Assert.False(counters.Counters.ContainsKey("c"));
            Assert.Equal(0, counters.Get("c"));
        }

        [Fact]
        public void MemoryTraceDumpsTwoAndThreeTracesAsDescribed()
        {
            MemoryTrace first = new MemoryTrace("first");
            MemoryTrace second = new MemoryTrace("second");
            MemoryTrace third = new MemoryTrace("third");
            // With two traces, each line ends in kb and its label, and the second line also
            // contains "ms ".
            string[] two = CaptureConsole(() => MemoryTrace.DumpTraces(first, second));
            Assert.Equal(2, two.Length);
            Assert.EndsWith("kb first", two[0]);
            Assert.EndsWith("kb second", two[1]);
            Assert.Contains("ms ", two[1]);

            // Three traces give four lines. The third line starts with the first trace's time and
            // ends in kb with no label, and the line for the third trace follows it.
            string[] three = CaptureConsole(() => MemoryTrace.DumpTraces(new[] { first, second, third }));
            Assert.Equal(4, three.Length);
            Assert.EndsWith("kb first", three[0]);
            Assert.EndsWith("kb second", three[1]);
            Assert.EndsWith("kb ", three[2]);
            Assert.StartsWith(first.time.ToString("hh:mm:ss.fffffff"), three[2]);
            Assert.EndsWith("kb third", three[3]);
            // An empty array writes nothing.
            Assert.Empty(CaptureConsole(() => MemoryTrace.DumpTraces(new MemoryTrace[0])));
        }

        [Fact]
        public void FilesystemMonitorReportsSettledCreatesOnceAndDeletesAndRenamesAtOnce()
        {
            string folder = Path.Combine(Path.GetTempPath(), "fsm" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");
            File.WriteAllText(Path.Combine(folder, "gone.txt"), "gone");
            List<string> events = new List<string>();
            using (FilesystemMonitor monitor = new FilesystemMonitor(folder))
            {
                monitor.OnFileCreated += p => { lock (events) events.Add("created " + Path.GetFileName(p)); };
                monitor.OnFileDeleted += p => { lock (events) events.Add("deleted " + Path.GetFileName(p)); };
                monitor.OnFileRenamed += (o, n) => { lock (events) events.Add("renamed " + Path.GetFileName(o) + " " + Path.GetFileName(n)); };
                monitor.MonitoringEnabled = true;
                // The pause gives the watcher time to start before any change is made.
                Thread.Sleep(300);

                string created = Path.Combine(folder, "new.txt");
                // FileShare.None keeps new.txt held open exclusively, so its creation is expected
                // to be reported only after the handle closes, while the delete and the rename are
                // reported at once.
                using (FileStream locked = new FileStream(created, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    locked.WriteByte(1);
                    locked.Flush();
                    // Mono's File.Move links and unlinks; mv renames as a user's rename does.
                    System.Diagnostics.Process.Start("mv", "\"" + Path.Combine(folder, "old.txt") + "\" \"" + Path.Combine(folder, "renamed.txt") + "\"").WaitForExit();
                    File.Delete(Path.Combine(folder, "gone.txt"));
                    Assert.True(MonoProcess.Wait(() => { lock (events) return events.Count == 2; }, 5000));
                    // The extra 1.5 s checks that no further event arrives while the file is still
                    // locked.
                    Thread.Sleep(1500);
                    // Sorting makes the check independent of the order in which the two events
                    // arrived.
                    lock (events) Assert.Equal(new[] { "deleted gone.txt", "renamed old.txt renamed.txt" }, events.OrderBy(e => e));
                }
                // Closing the handle lets the create be reported, and the count check after a
                // second pause shows that it was reported only once.
                Assert.True(MonoProcess.Wait(() => { lock (events) return events.Count == 3; }, 5000));
                Thread.Sleep(1500);
                lock (events) Assert.Equal("created new.txt", events[2]);
                lock (events) Assert.Equal(3, events.Count);
            }
            Directory.Delete(folder, true);
        }

        [Fact]
        public void WebDocumentDecodesTextKeepsBytesAndReportsErrors()
        {
            using (HttpServer server = new HttpServer())
            {
                // Latin-1 bytes under a declared iso-8859-1 charset must decode to the same
                // accented text.
                server.Add("/latin", "text/plain; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes("café crème"));
                byte[] binary = { 0, 1, 2, 0xFF, 0xFE, 0x80 };
                server.Add("/binary", "application/octet-stream", binary);

                WebDocument text = WebDocument.httpGet(server.Url("/latin"));
                Assert.True(text.Success);
                Assert.Equal("café crème", text.ContentString);
                server.Add("/feed", "application/rss+xml; charset=utf-8", "<rss>caf\u00e9</rss>");
                Assert.Equal("<rss>caf\u00e9</rss>", WebDocument.httpGet(server.Url("/feed")).ContentString);
                // A media type in upper case with a Latin-1 charset must still be decoded by that
                // charset.
                server.Add("/upper", "TEXT/PLAIN; charset=iso-8859-1", Encoding.GetEncoding("iso-8859-1").GetBytes("caf\u00e9"));
#pragma warning disable 618
                // Any IWebProxy, not only a WebProxy, makes settings.
                WebDocumentRequestSettings direct = new WebDocumentRequestSettings(GlobalProxySelection.GetEmptyWebProxy(), true, 3);
#pragma warning restore 618
                Assert.Equal("caf\u00e9", WebDocument.httpGet(server.Url("/upper"), direct).ContentString);

                // POST returns the body bytes unchanged, and the server log shows the posted body.
                WebDocument bytes = WebDocument.httpPost(server.Url("/binary"), Encoding.ASCII.GetBytes("a=1"), new WebDocumentRequestSettings());
                Assert.Equal(binary, bytes.ContentBytes);
                Assert.Contains("POST /binary a=1", server.Requests);

                // A 404 keeps its status code and a WebException, and Success is false.
                WebDocument missing = WebDocument.httpGet(server.Url("/missing"));
                Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);
                Assert.IsType<WebException>(missing.LastException);
                Assert.False(missing.Success);
            }
            // When nothing answers at that address, Success is false and LastException is set.
            WebDocument unreachable = WebDocument.httpGet("http://127.0.0.1:1/", new WebDocumentRequestSettings(true, 3, 2000));
            Assert.False(unreachable.Success);
            Assert.NotNull(unreachable.LastException);
        }

        [Fact]
        public void CompiledXslFilesLoadsFromResourceAndStringAndRefusesDuplicatesAndUnknownKeys()
        {
            // The same identity stylesheet is loaded twice under two keys, once from an embedded
            // resource and once from text.
            string identity = new StreamReader(typeof(ObleNoTests).Assembly.GetManifestResourceStream("Tests.identity.xsl")).ReadToEnd();
            CompiledXslFiles.LoadResource("identity.xsl");
            CompiledXslFiles.LoadXml("identity-string", identity);
            try
            {
                XPathDocument input = new XPathDocument(new StringReader("<a><b>x</b></a>"));
                Assert.Equal("<a><b>x</b></a>", Tools.LinqTransformXml(CompiledXslFiles.GetStylesheet("identity.xsl"), input).ToString(SaveOptions.DisableFormatting));
                Assert.Equal("<a><b>x</b></a>", Tools.LinqTransformXml(CompiledXslFiles.Stylesheets["identity-string"], input).ToString(SaveOptions.DisableFormatting));
                // Loading under a key that is already in use throws ArgumentException.
                Assert.Throws<ArgumentException>(() => CompiledXslFiles.LoadXml("identity.xsl", identity));
                // A stylesheet that does not compile leaves its key free.
                Assert.ThrowsAny<System.Xml.Xsl.XsltException>(() => CompiledXslFiles.LoadXml("identity-string2", identity.Replace("xsl:template", "xsl:bogus")));
                Assert.False(CompiledXslFiles.Stylesheets.ContainsKey("identity-string2"));
            }
            finally
            {
                // Unloading in finally keeps these keys out of the shared stylesheet table for
                // other tests, even when an assertion fails.
                CompiledXslFiles.Unload("identity.xsl");
                CompiledXslFiles.Unload("identity-string");
            }
            // Unloading a key that is no longer present throws IndexOutOfRangeException, and
            // loading an unknown resource name throws FileNotFoundException.
            Assert.Throws<IndexOutOfRangeException>(() => CompiledXslFiles.Unload("identity.xsl"));
            Assert.Throws<FileNotFoundException>(() => Tools.LoadXmlResource("absent.xsl"));
        }

        [Fact]
        public void ToolsSanitizesTextAndReadsFeedDates()
        {
            // U+0001 and U+FFFF are removed, while the tab and the surrogate pair of the emoji are
            // kept.
            Assert.Equal("ab\tc\U0001F600", Tools.SanitizeXmlString("a\u0001b\tc\uFFFF\U0001F600"));
            DateTime date;
            // A date in GMT comes back with Kind Utc.
            Assert.True(Tools.TryParseDateTime("Sat, 07 Sep 2002 09:42:31 GMT", out date));
            Assert.Equal(new DateTime(2002, 9, 7, 9, 42, 31, DateTimeKind.Utc), date);
            Assert.Equal(DateTimeKind.Utc, date.Kind);
            // Named and numeric zones are converted: 09:42 EDT becomes 13:42, 09:42 +0200 becomes
            // 07:42, and the two-digit year 02 is read as 2002.
            Assert.True(Tools.TryParseDateTime("Sat, 07 Sep 2002 09:42:31 EDT", out date));
            Assert.Equal(new DateTime(2002, 9, 7, 13, 42, 31), date);
            Assert.True(Tools.TryParseDateTime("7 Sep 02 09:42 +0200", out date));
            Assert.Equal(new DateTime(2002, 9, 7, 7, 42, 0), date);
            // ISO 8601 offsets are applied in the same way, so 18:30 at +01:00 gives 17:30, and
            // fractional seconds of .25 become 250 ms.
            Assert.True(Tools.TryParseDateTime("2003-12-13T18:30:02+01:00", out date));
            Assert.Equal(new DateTime(2003, 12, 13, 17, 30, 2), date);
            Assert.True(Tools.TryParseDateTime("2003-12-13T18:30:02.25Z", out date));
            Assert.Equal(new DateTime(2003, 12, 13, 18, 30, 2, 250), date);
            // Free text and an unknown month name both fail to parse.
            Assert.False(Tools.TryParseDateTime("next tuesday", out date));
            Assert.False(Tools.TryParseDateTime("Sat, 07 Foo 2002 09:42:31 GMT", out date));
        }
    }
}
