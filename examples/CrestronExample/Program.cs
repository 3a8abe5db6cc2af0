using System;
using System.Net;
using System.Threading;
using ObleNo.Crestron;

namespace CrestronExample
{
    /// <summary>
    /// A CNX session with ObleNoCrestron: mono CrestronExample.exe [HOST [PORT [IPID]]]
    /// </summary>
    internal class Program
    {
        private static void Main(string[] args)
        {
            IPAddress host = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.1");
            int port = args.Length > 1 ? int.Parse(args[1]) : ActiveCNX.defaultCnxPort;
            int ipId = args.Length > 2 ? int.Parse(args[2]) : 3;

            ActiveCNX cnx = new ActiveCNX(host, port, ipId);
            cnx.OnLoggedIn += id => Console.WriteLine("logged in, connection id " + id);
            cnx.OnCnxError += code => Console.WriteLine("CNX error " + code);
            cnx.OnLoggedOut += () => Console.WriteLine("logged out");
            cnx.OnDigitalSignal += (number, value) => Console.WriteLine("received digital " + number + " = " + value);
            cnx.OnAnalogSignal += (number, value) => Console.WriteLine("received analog " + number + " = " + value);
            cnx.OnSerialSignal += (number, value) => Console.WriteLine("received serial " + number + " = " + value);

            cnx.Open();
            if (!cnx.connected)
            {
                cnx.Close();
                return;
            }
            cnx.Signal(10, true);
            // Number 300 is above 256, the case where AnalogSignal uses its 11-byte packet with a
            // two-byte number.
            cnx.Signal(300, 1000);
            // The text is 28 + 130 = 158 characters, more than the 123 a SerialSignal value
            // allows.
            cnx.Signal(5, "Hello from CrestronExample. " + new string('*', 130));
            Console.WriteLine("pulsing 11");
            cnx.Pulse(11);
            cnx.pollSignals = true;
            Thread.Sleep(1500);
            cnx.pollSignals = false;
            cnx.Close();
        }
    }
}
