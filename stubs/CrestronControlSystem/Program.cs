// Stand-in for a Crestron control system, a device these machines lack. It is not the device:
// it speaks just enough CNX, with ObleNoCrestron's own packet classes, for ActiveCNX to run.
// It listens on 127.0.0.1 (port from the command line, 41794 by default), serves one client at a
// time, answers logins with a connection id of its own, prints and keeps every digital, analog
// and serial signal it receives, and answers a signal state request with every signal it holds.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using ObleNo.Crestron;
using ObleNo.Network;

namespace CrestronControlSystem
{
    internal class Program
    {
        private static readonly SortedDictionary<int, IPacket> signals = new SortedDictionary<int, IPacket>();
        private static int lastCnxId;

        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : ActiveCNX.defaultCnxPort;
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Control system stand-in listening on 127.0.0.1:" + port);
            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Console.WriteLine("connected " + client.Client.RemoteEndPoint);
                    try
                    {
                        Serve(client.GetStream());
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine("error " + e.Message);
                    }
                    Console.WriteLine("disconnected");
                }
            }
        }

        private static void Serve(NetworkStream stream)
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            int cnxId = 0;
            int read;
            while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
            {
                buffer.AddRange(chunk.Take(read));
                int size;
                while (buffer.Count > 0 && (size = Handle(buffer.ToArray(), stream, ref cnxId)) > 0)
                    buffer.RemoveRange(0, Math.Min(size, buffer.Count));
            }
        }

        /// <summary>
        /// Handles the packet at the start of data and returns its size, or 0 to wait for more.
        /// </summary>
        private static int Handle(byte[] data, NetworkStream stream, ref int cnxId)
        {
            int size;
            LoginRequest login = new LoginRequest();
            if (login.Parse(data, out size))
            {
                cnxId = lastCnxId = lastCnxId % 250 + 1;
                Console.WriteLine("login ip id " + login.ipId + " from " + new IPAddress(login.clientIp) + ": connection id " + cnxId);
                Write(stream, new LoginResponse(cnxId).ToArray());
                return size;
            }
            LogoutMessage logout = new LogoutMessage();
            if (logout.Parse(data, out size))
            {
                Console.WriteLine("logout connection id " + logout.cnxId);
                return size;
            }
            SignalStateRequest state = new SignalStateRequest();
            if (state.Parse(data, out size))
            {
                List<byte> reply = new List<byte>();
                lock (signals)
                    foreach (IPacket signal in signals.Values)
                        reply.AddRange(signal.ToArray());
                if (reply.Count == 0)
                    reply.AddRange(new byte[] { 0x05, 0x00, 0x0B, 0x00, (byte)cnxId, 0x08, 0x08, 0x0E, 0x00, 0x00, 0x00, 0x05, 0x12, 0x10 });
                Console.WriteLine("signal state request: " + signals.Count + " signals sent");
                Write(stream, reply.ToArray());
                return size;
            }
            DigitalSignal digital = new DigitalSignal();
            if (digital.Parse(data, out size))
            {
                Keep("digital", digital.number, digital.value, new DigitalSignal(cnxId, digital.number, digital.value));
                return size;
            }
            AnalogSignal analog = new AnalogSignal();
            if (data.Length >= 10 && analog.Parse(data, out size))
            {
                Keep("analog", analog.number, analog.value, new AnalogSignal(cnxId, analog.number, analog.value));
                return size;
            }
            SerialSignal serial = new SerialSignal();
            if (serial.Parse(data, out size))
            {
                Keep("serial", serial.number, serial.value, new SerialSignal(cnxId, serial.number, serial.value));
                return size;
            }
            if (data.Length < 10) return 0;
            Console.WriteLine("unknown packet dropped: " + BitConverter.ToString(data));
            return data.Length;
        }

        private static void Keep(string kind, int number, object value, IPacket packet)
        {
            Console.WriteLine(kind + " " + number + " = " + value);
            // Digital, analog and serial signals are kept apart even under the same number.
            int key = (kind == "digital" ? 0 : kind == "analog" ? 1 : 2) * 100000 + number;
            lock (signals) signals[key] = packet;
        }

        private static void Write(NetworkStream stream, byte[] data)
        {
            stream.Write(data, 0, data.Length);
            stream.Flush();
        }
    }
}
