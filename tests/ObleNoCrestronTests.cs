/*
 * Exercises ActiveCNX and the ObleNo.Crestron packet classes against a control system played
 * either in-process by a TcpListener or by a stub program run under mono. FakeControlSystem
 * carries out the login exchange in its constructor, so each test that uses it starts with an
 * opened connection and then checks the exact bytes the client writes. The other tests cover error
 * replies, pulses, polling, concurrent requests, and the round trip of every packet type through
 * ToArray and Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ObleNo.Crestron;
using ObleNo.Network;
using Xunit;

namespace Tests
{
    public class ObleNoCrestronTests
    {
        /// <summary>
        /// A control system played by the test: it accepts one client and answers its login.
        /// </summary>
        private sealed class FakeControlSystem : IDisposable
        {
            /// <summary>
            /// Port 0 lets the system choose a free port, which is read back below for the client
            /// to dial.
            /// </summary>
            private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            public TcpClient Client;
            public NetworkStream Stream;
            public readonly ActiveCNX Cnx;

            public FakeControlSystem(byte[] loginReply)
            {
                listener.Start();
                Cnx = new ActiveCNX(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port, 9);
                // Open runs on another task because this thread must first accept the connection
                // and answer the login. The 5 s wait at the end checks that Open then finished.
                Task open = Task.Run(() => Cnx.Open());
                Client = listener.AcceptTcpClient();
                Stream = Client.GetStream();
                LoginRequest login = new LoginRequest();
                int size;
                // The login request is read as 10 bytes, and it must carry the IP id 9 that was
                // given to ActiveCNX.
                Assert.True(login.Parse(Read(10), out size));
                Assert.Equal(9, login.ipId);
                Stream.Write(loginReply, 0, loginReply.Length);
                Assert.True(open.Wait(5000));
            }

            public byte[] Read(int count)
            {
                byte[] data = new byte[count];
                int offset = 0;
                // A stream read may return fewer bytes than requested, so the loop continues until
                // count bytes have arrived. The 5 s timeout makes a missing packet fail the test
                // instead of hanging it.
                Stream.ReadTimeout = 5000;
                while (offset < count)
                    offset += Stream.Read(data, offset, count - offset);
                return data;
            }

            public void Dispose()
            {
                Client.Close();
                listener.Stop();
            }
        }

        [Fact]
        public void LoginConnectsAndCloseLogsOutWithTheConnectionId()
        {
            using (FakeControlSystem cs = new FakeControlSystem(new LoginResponse(7).ToArray()))
            {
                Assert.True(cs.Cnx.connected);
                Assert.Equal(7, cs.Cnx.cnxId);
                // Once the connection is up, changing ipId is refused with
                // InvalidOperationException.
                Assert.Throws<InvalidOperationException>(() => cs.Cnx.ipId = 4);
                cs.Cnx.Close();
                // Close must send a logout that carries connection id 7 from the login reply, and
                // it is compared against the 5 bytes that LogoutMessage(7) produces.
                Assert.Equal(new LogoutMessage(7).ToArray(), cs.Read(5));
            }
        }

        [Fact]
        public void AnErrorReplyToTheLoginRaisesOnCnxErrorAndLeavesItDisconnected()
        {
            int error = -1;
            using (FakeControlSystem cs = new FakeControlSystem(new CnxError(0, 2).ToArray()))
            {
                // A CnxError sent in place of a login response leaves the connection down.
                Assert.False(cs.Cnx.connected);
            }
            // Signal and RequestSignalState must throw InvalidOperationException on a connection
            // that has not been opened.
            ActiveCNX cnx = new ActiveCNX(IPAddress.Loopback, 1, 1);
            cnx.OnCnxError += code => error = code;
            Assert.Throws<InvalidOperationException>(() => cnx.Signal(1, true));
            Assert.Throws<InvalidOperationException>(() => cnx.RequestSignalState());
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            // This Open overload takes an endpoint and an IP id. The error handler is attached
            // before it runs, so error code 2 reaches the local variable.
            Task open = Task.Run(() => cnx.Open(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port), 1));
            using (TcpClient client = listener.AcceptTcpClient())
            {
                // The 10 login bytes are read and discarded before the 7-byte error reply is
                // written.
                client.GetStream().Read(new byte[10], 0, 10);
                client.GetStream().Write(new CnxError(0, 2).ToArray(), 0, 7);
                Assert.True(open.Wait(5000));
                Assert.Equal(2, error);
                Assert.False(cnx.connected);
            }
            listener.Stop();
        }

        [Fact]
        public void SignalsPutTheirPacketsOnTheWireInShortAndLongForms()
        {
            using (FakeControlSystem cs = new FakeControlSystem(new LoginResponse(7).ToArray()))
            {
                // Each read asks for exactly the length of the expected array, so an extra or
                // missing byte from one send makes this comparison or the next one fail.
                cs.Cnx.Signal(12, true);
                Assert.Equal(new byte[] { 0x05, 0x00, 0x06, 0x00, 7, 0x03, 0x00, 11, 0x00 }, cs.Read(9));
                cs.Cnx.Signal(300, false);
                Assert.Equal(new byte[] { 0x05, 0x00, 0x06, 0x00, 7, 0x03, 0x00, 0x2B, 0x81 }, cs.Read(9));
                cs.Cnx.Signal(5, 40000);
                Assert.Equal(new byte[] { 0x05, 0x00, 0x07, 0x00, 7, 0x04, 0x01, 4, 0x9C, 0x40 }, cs.Read(10));
                cs.Cnx.Signal(300, 1000);
                Assert.Equal(new byte[] { 0x05, 0x00, 0x08, 0x00, 7, 0x05, 0x14, 0x01, 0x2B, 0x03, 0xE8 }, cs.Read(11));
                cs.Cnx.Signal(200, "ab");
                Assert.Equal(new byte[] { 0x05, 0x00, 9, 0x00, 7, 6, 0x15, 0x00, 199, 0x01, (byte)'a', (byte)'b' }, cs.Read(12));

                // The test expects the 300 characters to arrive as three serial packets of 123,
                // 123 and 54 characters (123 + 123 + 54 = 300). Each packet is read as 9 bytes
                // plus its text and then parsed back.
                string text = new string('x', 250) + new string('y', 50);
                cs.Cnx.Signal(3, text);
                List<string> chunks = new List<string>();
                foreach (int length in new[] { 123, 123, 54 })
                {
                    SerialSignal serial = new SerialSignal();
                    int size;
                    Assert.True(serial.Parse(cs.Read(9 + length), out size));
                    Assert.Equal(3, serial.number);
                    chunks.Add(serial.value);
                }
                // Joining the chunks in the order they arrived must give back the original text.
                Assert.Equal(text, string.Concat(chunks));
            }
        }

        [Fact]
        public void PulseSendsHighThenLowAndPulseRLowThenHighForEachNumber()
        {
            using (FakeControlSystem cs = new FakeControlSystem(new LoginResponse(7).ToArray()))
            {
                // Pulse sends high then low for each number in turn, and PulseR sends low then
                // high. All six digital packets are read together as 54 bytes, 9 for each.
                cs.Cnx.Pulse(new[] { 101, 102 }, 10);
                cs.Cnx.PulseR(20, 10);
                Func<int, bool, byte[]> digital = (n, v) => new DigitalSignal(7, n, v).ToArray();
                Assert.Equal(digital(101, true).Concat(digital(101, false)).Concat(digital(102, true)).Concat(digital(102, false))
                    .Concat(digital(20, false)).Concat(digital(20, true)), cs.Read(54));
            }
        }

        [Fact]
        public void PollingReturnsTheSignalsTheControlSystemHolds()
        {
            int port;
            // A free port is found the same way as in HttpServer, released, and passed to the stub
            // control system on its command line.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            using (MonoProcess standIn = new MonoProcess(MonoProcess.Exe("stubs/CrestronControlSystem", "CrestronControlSystem"), port.ToString()))
            {
                // Passing the output as the assertion message shows what the stub printed if it
                // never reports that it is listening.
                Assert.True(standIn.WaitFor("listening"), standIn.Output);
                List<string> received = new List<string>();
                ActiveCNX cnx = new ActiveCNX(IPAddress.Loopback, port, 3);
                cnx.OnDigitalSignal += (n, v) => { lock (received) received.Add("d" + n + "=" + v); };
                cnx.OnAnalogSignal += (n, v) => { lock (received) received.Add("a" + n + "=" + v); };
                cnx.OnSerialSignal += (n, v) => { lock (received) received.Add("s" + n + "=" + v); };
                cnx.Open();
                Assert.True(cnx.connected);
                cnx.RequestSignalState();
                cnx.Signal(10, true);
                cnx.Signal(300, 40000);
                cnx.Signal(5, 65535);
                cnx.Signal(129, "hello");
                // The stub is expected to hold the four values sent above and to report them back
                // once polling starts.
                cnx.pollSignals = true;
                Assert.True(MonoProcess.Wait(() => { lock (received) return received.Count >= 4; }, 5000));
                cnx.pollSignals = false;
                cnx.Close();
                // Only the first four events are compared, in the expected order: digital, then
                // analog by number (5 before 300), then serial. Any later events from continued
                // polling are ignored.
                lock (received) Assert.Equal(new[] { "d10=True", "a5=65535", "a300=40000", "s129=hello" }, received.Take(4));
                // The stub prints the logout together with the connection id, which confirms that
                // Close sent it.
                Assert.True(standIn.WaitFor("logout connection id " + cnx.cnxId), standIn.Output);
            }
        }

        [Fact]
        public void RequestsFromTwoThreadsDispatchEachReplyOnceAndADroppedConnectionEndsPolling()
        {
            using (FakeControlSystem cs = new FakeControlSystem(new LoginResponse(7).ToArray()))
            {
                int dispatched = 0;
                // The short sleep in the handler makes dispatch overlap with the two requesting
                // threads.
                cs.Cnx.OnDigitalSignal += (n, v) => { Interlocked.Increment(ref dispatched); Thread.Sleep(2); };
                byte[] reply = new DigitalSignal(7, 10, true).ToArray();
                // Answers the 100 state requests (2 threads × 50) one at a time. The task reads
                // exactly one request's length before it writes each reply, so requests and
                // replies stay in step.
                Task answers = Task.Run(() =>
                {
                    for (int i = 0; i < 100; i++)
                    {
                        cs.Read(new SignalStateRequest(7).ToArray().Length);
                        cs.Stream.Write(reply, 0, reply.Length);
                    }
                });
                Parallel.For(0, 2, t => { for (int i = 0; i < 50; i++) cs.Cnx.RequestSignalState(); });
                Assert.True(answers.Wait(5000));
                // Exactly 100 dispatches means each reply raised OnDigitalSignal once, with none
                // lost and none repeated.
                Assert.Equal(100, dispatched);

                cs.Cnx.pollSignals = true;
                cs.Read(new SignalStateRequest(7).ToArray().Length);
                // After the first poll request has been read, closing the socket must make the
                // client clear pollSignals within 10 s.
                cs.Client.Close();
                Assert.True(MonoProcess.Wait(() => !cs.Cnx.pollSignals, 10000));
            }
        }

        [Fact]
        public void EachPacketParsesWhatItsToArrayWritesAndRefusesOthers()
        {
            int size;
            // Each number goes through all three signal types, and parsing must give back the same
            // connection id, number and value that ToArray wrote.
            foreach (int number in new[] { 1, 128, 256, 257, 1000 })
            {
                AnalogSignal analog = new AnalogSignal();
                Assert.True(analog.Parse(new AnalogSignal(4, number, 65535).ToArray(), out size));
                Assert.Equal(new[] { 4, number, 65535 }, new[] { analog.cnxId, analog.number, analog.value });
                SerialSignal serial = new SerialSignal();
                Assert.True(serial.Parse(new SerialSignal(4, number, "text").ToArray(), out size));
                Assert.Equal(new object[] { 4, number, "text" }, new object[] { serial.cnxId, serial.number, serial.value });
                DigitalSignal digital = new DigitalSignal();
                Assert.True(digital.Parse(new DigitalSignal(4, number, false).ToArray(), out size));
                Assert.Equal(new object[] { 4, number, false }, new object[] { digital.cnxId, digital.number, digital.value });
            }
            byte[] longAnalog = new AnalogSignal(4, 40000, 7).ToArray();
            AnalogSignal high = new AnalogSignal();
            Assert.True(high.Parse(longAnalog, out size));
            Assert.Equal(new[] { 4, 40000, 7 }, new[] { high.cnxId, high.number, high.value });
            // The analog packet with number 40000, cut to 10 bytes, must make Parse return false.
            Assert.False(new AnalogSignal().Parse(longAnalog.Take(10).ToArray(), out size));
            LoginRequest login = new LoginRequest();
            LoginRequest sent = new LoginRequest(33);
            Assert.True(login.Parse(sent.ToArray(), out size));
            Assert.Equal(33, login.ipId);
            Assert.Equal(sent.clientIp, login.clientIp);
            LoginResponse response = new LoginResponse();
            Assert.True(response.Parse(new LoginResponse(5).ToArray(), out size));
            Assert.Equal(5, response.cnxId);
            LogoutMessage logout = new LogoutMessage();
            Assert.True(logout.Parse(new LogoutMessage(6).ToArray(), out size));
            Assert.Equal(6, logout.cnxId);
            CnxError error = new CnxError();
            Assert.True(error.Parse(new CnxError(6, 3).ToArray(), out size));
            Assert.Equal(3, error.errorCode);
            SignalStateRequest state = new SignalStateRequest();
            Assert.True(state.Parse(new SignalStateRequest(8).ToArray(), out size));
            Assert.Equal(8, state.cnxId);

            byte[] digitalBytes = new DigitalSignal(4, 2, true).ToArray();
            IPacket[] packets = { new AnalogSignal(), new SerialSignal(), new LoginRequest(), new LoginResponse(), new LogoutMessage(), new CnxError(), new SignalStateRequest(), new SerialACKSignal() };
            // Every packet type here other than DigitalSignal must refuse both a two-byte fragment
            // and the bytes of a digital packet padded with six zero bytes.
            foreach (IPacket packet in packets)
            {
                Assert.False(packet.Parse(new byte[] { 0x05, 0x00 }, out size));
                Assert.False(packet.Parse(digitalBytes.Concat(new byte[6]).ToArray(), out size));
            }
            // DigitalSignal itself refuses a three-byte fragment and the bytes of a login request.
            Assert.False(new DigitalSignal().Parse(new byte[] { 0x05, 0x00, 0x06 }, out size));
            Assert.False(new DigitalSignal().Parse(new LoginRequest(1).ToArray(), out size));
        }
    }
}
