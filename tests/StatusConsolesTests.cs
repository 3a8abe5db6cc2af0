/*
 * Starts each status console under mono, connects to its named pipe as a writer, and sends
 * BinaryFormatter-serialized objects the way the services do. Connect retries until the console's
 * pipe server is listening, so every test can connect right after launching the process. The
 * theory checks three things for the aggregator and file monitor consoles: a Hashtable of counters
 * is printed as padded name/value lines, a later value replaces an earlier one, and an ArrayList
 * sent by one client does not stop the next client from being served. The downloader case checks
 * that a type other than its status class is reported and the next client's status is still
 * displayed.
 */
using System.Collections;
using System.IO.Pipes;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// mAggregatorStatus and mFileMonitorStatus, started under mono, fed on their pipes as the
    /// services feed them.
    /// </summary>
    public class StatusConsolesTests
    {
        /// <summary>
        /// Returns an open client or fails the test; the pipe name is the service's name, not the
        /// console's, because the console listens where its service writes.
        /// </summary>
        private static NamedPipeClientStream Connect(string pipeName)
        {
            // The direction is out only because the tests never read a reply from the console.
            NamedPipeClientStream client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            Assert.True(MonoProcess.Wait(() =>
            {
                // Each try waits at most 100 ms; a timeout reports false instead of throwing, so
                // Wait can attempt the connection again on the same client object.
                try { client.Connect(100); return true; }
                catch (System.TimeoutException) { return false; }
            }));
            return client;
        }

        [Theory]
        [InlineData("mAggregatorStatus", "mAggregatorStatus", "mAggregatorService")]
        [InlineData("mFileMonitorStatus", "mFileMonitorStatus", "mFileMonitorService")]
        public void CountersSentOnThePipeArePrintedAndABadTypeEndsOnlyThatClient(string part, string program, string pipeName)
        {
            using (MonoProcess status = new MonoProcess(MonoProcess.Exe(part, program)))
            {
                // The header has to be printed before the pipe is opened; otherwise Connect would
                // only spin against a console still starting.
                Assert.True(status.WaitFor(pipeName + "'s Status"));
                BinaryFormatter formatter = new BinaryFormatter();
                using (NamedPipeClientStream client = Connect(pipeName))
                {
                    // A counter line is the name padded to 20 characters, a colon, then the value
                    // right-aligned in six characters, so 3 shows as a colon, five spaces and 3.
                    formatter.Serialize(client, new Hashtable { { "ThreadTest", 3 } });
                    client.Flush();
                    Assert.True(status.WaitFor("ThreadTest".PadRight(20) + ":     3"), status.Output);
                    // A second object on the same connection must be read as well; 42 takes four
                    // spaces of padding instead of five.
                    formatter.Serialize(client, new Hashtable { { "ThreadTest", 42 } });
                    client.Flush();
                    Assert.True(status.WaitFor("ThreadTest".PadRight(20) + ":    42"), status.Output);
                }
                using (NamedPipeClientStream client = Connect(pipeName))
                {
                    // An ArrayList is not the expected Hashtable; nothing is asserted here because
                    // the next block shows the console survived it.
                    formatter.Serialize(client, new ArrayList { 1 });
                    client.Flush();
                }
                using (NamedPipeClientStream client = Connect(pipeName))
                {
                    formatter.Serialize(client, new Hashtable { { "Served", 7 } });
                    client.Flush();
                    Assert.True(status.WaitFor("Served".PadRight(20) + ":     7"), status.Output);
                }
                // Across all three clients, the rejected ArrayList may not surface as an exception
                // in the console's output.
                Assert.DoesNotContain("Exception", status.Output);
            }
        }

        [Fact]
        public void MDownloaderStatusRefusesAnyTypeButItsStatusAndServesTheNextClient()
        {
            using (MonoProcess status = new MonoProcess(MonoProcess.Exe("mDownloaderStatus", "mDownloaderStatus")))
            {
                BinaryFormatter formatter = new BinaryFormatter();
                using (NamedPipeClientStream client = Connect("mDownloaderService"))
                {
                    formatter.Serialize(client, new ArrayList { 1 });
                    client.Flush();
                }
                // The refusal names the full type of the rejected object.
                Assert.True(status.WaitFor("Type not allowed: System.Collections.ArrayList"), status.Output);
                using (NamedPipeClientStream client = Connect("mDownloaderService"))
                {
                    // A debugStatus from a fresh connection must still be printed, which proves
                    // the refused client ended only its own session.
                    formatter.Serialize(client, new mDownloaderService.debugStatus(2, 1));
                    client.Flush();
                    Assert.True(status.WaitFor("Service's Up-time:"), status.Output);
                }
            }
        }
    }
}
