/*
 * Fetches a URL, lists the element names of the response when it parses as XML, then watches a
 * folder and reports what it counted. Fewer than two arguments print usage and return 2. Each
 * outcome (download or failure, transform, file created, deleted or renamed) bumps a named counter
 * in one CounterSet. MemoryTrace snapshots taken at start, after fetching, after transforming and
 * after watching are dumped together at the end.
 */
using System;
using System.IO;
using System.Threading;
using System.Xml;
using System.Xml.XPath;
using ObleNo.Console;
using ObleNo.Diagnostics;
using ObleNo.IO;
using ObleNo.Net;
using ObleNo.Xml;

namespace ObleNoExample
{
    /// <summary>
    /// Goes through ObleNo's jobs: mono ObleNoExample.exe URL FOLDER [SECONDS]
    /// </summary>
    internal class Program
    {
        /// <summary>
        /// Text-output stylesheet that walks every element in document order and writes its local
        /// name followed by ", ". Example: &lt;rss&gt;&lt;channel/&gt;&lt;/rss&gt; gives "rss,
        /// channel, ".
        /// </summary>
        private const string ElementNames =
            "<xsl:stylesheet version='1.0' xmlns:xsl='http://www.w3.org/1999/XSL/Transform'>" +
            "<xsl:output method='text'/>" +
            "<xsl:template match='/'><xsl:for-each select='//*'><xsl:value-of select='local-name()'/><xsl:text>, </xsl:text></xsl:for-each></xsl:template>" +
            "</xsl:stylesheet>";

        private static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("usage: ObleNoExample URL FOLDER [SECONDS]");
                return 2;
            }
            CounterSet counters = new CounterSet();
            MemoryTrace start = new MemoryTrace("start");

            WebDocument document = WebDocument.httpGet(args[0], new WebDocumentRequestSettings(true, 3, 10000));
            SynchronizedConsole.WriteLine("GET " + args[0] + ": " + (int)document.StatusCode + " " + document.ContentType
                + (document.Success ? "" : " " + document.LastException.Message), document.Success ? ConsoleColor.Green : ConsoleColor.Red);
            counters.Increment(document.Success ? "Downloaded" : "Failed");
            MemoryTrace fetched = new MemoryTrace("fetched");

            if (document.Success)
            {
                // Registration uses Dictionary.Add, so loading the same key twice throws; Main
                // reaches this once per process.
                CompiledXslFiles.LoadXml("element-names", ElementNames);
                try
                {
                    StringWriter names = new StringWriter();
                    // XmlReader prohibits DTDs by default and throws on a DOCTYPE; Ignore skips it
                    // instead, and the null resolver keeps any external reference from being
                    // fetched.
                    using (XmlReader reader = XmlReader.Create(new StringReader(document.ContentString),
                        new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null }))
                        CompiledXslFiles.GetStylesheet("element-names").Transform(new XPathDocument(reader), null, names);
                    SynchronizedConsole.WriteLine("Elements: " + names, ConsoleColor.Yellow);
                    counters.Increment("Transformed");
                }
                catch (XmlException e)
                {
                    // A response that is not well-formed XML, such as most HTML, ends up here and
                    // is not counted as Transformed.
                    SynchronizedConsole.WriteLine("Not XML: " + e.Message, ConsoleColor.Red);
                }
            }
            MemoryTrace transformed = new MemoryTrace("transformed");

            // An unparsable third argument throws FormatException; the default of 5 gives a 5000
            // ms watch.
            int seconds = args.Length > 2 ? int.Parse(args[2]) : 5;
            SynchronizedConsole.WriteLine("Watching " + args[1] + " for " + seconds + " s");
            using (FilesystemMonitor monitor = new FilesystemMonitor(args[1]))
            {
                monitor.OnFileCreated += path => { counters.Increment("Created"); SynchronizedConsole.WriteLine("created " + path, ConsoleColor.Green); };
                monitor.OnFileDeleted += path => { counters.Increment("Deleted"); SynchronizedConsole.WriteLine("deleted " + path, ConsoleColor.Yellow); };
                monitor.OnFileRenamed += (from, to) => { counters.Increment("Renamed"); SynchronizedConsole.WriteLine("renamed " + from + " to " + to, ConsoleColor.Yellow); };
                monitor.MonitoringEnabled = true;
                Thread.Sleep(seconds * 1000);
            }

            SynchronizedConsole.Write(new[]
            {
                new SynchronizedConsole.MessageBlock("Counters:" + Environment.NewLine, ConsoleColor.Cyan, ConsoleColor.Black),
                new SynchronizedConsole.MessageBlock(counters.ToString(), ConsoleColor.White, ConsoleColor.Black)
            });
            MemoryTrace.DumpTraces(new[] { start, fetched, transformed, new MemoryTrace("watched") });
            return 0;
        }
    }
}
