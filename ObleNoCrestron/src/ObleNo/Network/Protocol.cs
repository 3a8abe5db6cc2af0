/*
 * Runs a request/response and message-polling exchange over one TCP connection, with raw bytes
 * accumulated in a shared buffer. Send writes a packet's bytes, and ReadAll appends incoming bytes
 * to readBuffer. Subscriber handlers (OnResponse, OnMessage) are given a snapshot of that buffer
 * and return how many leading bytes they consumed; those bytes are then trimmed and the rest stay
 * for the next call. Request, Respond and GatherMessages all serialize on one lock. Open must
 * succeed before any send or read, since it creates the stream they use.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ObleNo.Network
{
    /// <summary>
    /// Request and Respond write the array from ToArray to the stream as-is.
    /// </summary>
    public interface IPacket
    {
        byte[] ToArray();
        Int32 size
        {
            get;
        }
        Boolean Parse(Byte[] data,out Int32 size);
    }
    public class Protocol
    {
        TcpClient client;
        NetworkStream clientStream;
        /// <summary>
        /// Bytes received but not yet consumed by a handler; they carry over between Request and
        /// GatherMessages calls.
        /// </summary>
        List<Byte> readBuffer;
        IPEndPoint server;
        /// <summary>
        /// Guards both the stream and readBuffer across threads.
        /// </summary>
        Object socketLocker;

        /// <summary>
        /// Holds the lock for the write, the read and the handler, so no other request or poll
        /// reads or trims the shared buffer meanwhile. The return value is the number of bytes the
        /// handler left unconsumed.
        /// </summary>
        public int Request(IPacket request)
        {
            lock (socketLocker)
            {
                Send(request.ToArray());
                ReadAll();
                byte[] readData = readBuffer.ToArray();
                int delta = OnResponse(request, readData);
                if (delta > 0)
                {
                    // Clamped so a handler reporting more than the buffer holds empties it instead
                    // of overrunning. Example: 10 bytes buffered, handler returns 6, the first 6
                    // are dropped and 4 remain.
                    readBuffer.RemoveRange(0, Math.Min(readBuffer.Count, delta));
                }
                return readData.Length - delta;
            }
        }
        public void Respond(IPacket response)
        {
            lock (socketLocker)
            {
                Send(response.ToArray());
            }
        }
        public Int32 GatherMessages()
        {
            lock (socketLocker)
            {
                // Returns -1 without blocking when disconnected or nothing has arrived, so it can
                // be polled.
                if (connected && available>0)
                {
                    ReadAll();
                }
                else
                {
                    return -1;
                }

                byte[] data = readBuffer.ToArray();
                if (data.Length > 0)
                {
                    int delta = OnMessage(data);
                    if (delta > 0)
                    {
                        // Unlike Request, delta is not clamped here, so the handler must not
                        // return more than data.Length.
                        readBuffer.RemoveRange(0, delta);
                    }
                    return data.Length - delta;
                }
                else
                {
                    return -1;
                }
            }
        }
        public delegate void ConnectionEstablishedHandler(EndPoint server);
        public delegate void ConnectionClosedHandler();
        /// <summary>
        /// Both handler kinds return the count of leading bytes consumed from the data they were
        /// given.
        /// </summary>
        public delegate Int32 MessageHandler(byte[] data);
        public delegate Int32 ResponseHandler(IPacket request, byte[] response);
        public event ConnectionEstablishedHandler OnConnected;
        public event ConnectionClosedHandler OnDisconnected;
        public event MessageHandler OnMessage;
        public event ResponseHandler OnResponse;

        #region Constructor
        public Protocol()
        {
            socketLocker = new Object();
            client = new TcpClient();
            readBuffer = new List<Byte>();
        }
        public Protocol(IPEndPoint host) : this()
        {
            server = host;
        }
        public Protocol(IPAddress host, Int32 port) : this()
        {
            server = new IPEndPoint(host,port);
        }
        public Protocol(String host, Int32 port) : this()
        {
            // Only the first resolved address is used.
            IPAddress[] hostaddresses = Dns.GetHostAddresses(host);
            server = new IPEndPoint(hostaddresses[0], port);
        }
        #endregion

        #region Open
        public void Open(IPEndPoint host)
        {
            server = host;
            client.Connect(server);
            clientStream = client.GetStream();
            // Raised with the actual remote endpoint after the stream exists, so handlers may
            // already send.
            OnConnected(client.Client.RemoteEndPoint);
        }
        public void Close()
        {
            clientStream.Close();
            client.Close();
            OnDisconnected();
        }
        public void Open()
        {
            // Open() requires an endpoint from a constructor or an earlier Open call.
            if (server == null)
            {
                throw new NullReferenceException();
            }
            Open(server);
        }
        public void Open(IPAddress host, int port)
        {
            Open(new IPEndPoint(host, port));
        }
        public void Open(String host, int port)
        {
            IPAddress[] hostaddresses = Dns.GetHostAddresses(host);
            Open(new IPEndPoint(hostaddresses[0], port));
        }
        #endregion

        #region Send/Read
        void Send(byte[] data)
        {
            clientStream.Write(data, 0, data.Length);
        }

        /// <summary>
        /// The first ReadByte blocks until at least one byte arrives or the stream ends. Reading
        /// then continues only while more data is already buffered, so a message split across TCP
        /// segments may arrive over several calls.
        /// </summary>
        int ReadAll()
        {
            Int32 bytesRead = 0;
            do
            {
                int nextByte = clientStream.ReadByte();
                if (-1 == nextByte)
                {
                    break;
                }
                readBuffer.Add(Convert.ToByte(nextByte));
                bytesRead++;
            } while (clientStream.DataAvailable);
            return bytesRead;
        }
        #endregion

        public Boolean connected
        {
            get
            {
                return client.Connected;
            }
        }
        public Int32 available
        {
            get
            {
                return client.Available;
            }
        }
    }
}
