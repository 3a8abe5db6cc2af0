/*
 * Connects to a control system through an ObleNo.Network.Protocol client, logs in with an IPID,
 * and turns incoming packets into events and outgoing calls into packets. Open starts the
 * connection. When the client reports that it is connected, OnConnected sends a LoginRequest, and
 * OnResponse parses the reply to set the connection id and the connected flag that every send
 * method checks. Replies and unsolicited messages go through OnMessage, which tries each packet
 * parser in turn, raises the matching event and returns the bytes consumed. Digital, analog and
 * serial signals and timed pulses are sent with client.Respond. An optional thread-pool loop
 * requests signal state every 500 ms; it shares a stop event and a lock-guarded flag with the
 * start and stop methods.
 */
using System;
using System.Collections.Generic;

namespace ObleNo.Crestron
{    
    public class ActiveCNX
    {
        /// <summary>
        /// Milliseconds a pulse holds its first state when no time is given; every Pulse and PulseR
        /// overload without a millis argument passes this.
        /// </summary>
        public const Int32 defaultPulseTime = 100;
        public const Int32 defaultCnxPort = 41794;
        
        /// <summary>
        /// Signal numbers reaching these handlers are the 1-based numbers the packet parsers
        /// produce, one more than the value carried on the wire.
        /// </summary>
        public delegate void AnalogSignalHandler(Int32 number, Int32 value);
        public delegate void CnxErrorHandler(Int32 errorcode);
        public delegate void DigitalSignalHandler(Int32 number, Boolean value);
        public delegate void LoggedInHandler(Int32 cnxId);
        public delegate void LoggedOutHandler();
        public delegate void SerialSignalHandler(Int32 number, String value);
        /// <summary>
        /// The return value is the count of bytes the handler consumed. OnMessage returns it
        /// unchanged and OnResponse adds it to its consumed total, so returning 0 means the bytes
        /// were not taken.
        /// </summary>
        public delegate Int32 UnexpectedDataHandler(Byte[] data);

        /// <summary>
        /// The outter world can hook into our control system events.
        /// </summary>
        public event UnexpectedDataHandler OnUnexpectedData;
        public event CnxErrorHandler OnCnxError;
        public event LoggedInHandler OnLoggedIn;
        public event LoggedOutHandler OnLoggedOut;
        public event DigitalSignalHandler OnDigitalSignal;
        public event AnalogSignalHandler OnAnalogSignal;
        public event SerialSignalHandler OnSerialSignal;

        /// <summary>
        /// Network Data
        /// </summary>
        private System.Net.IPEndPoint _controlSystem;

        /// <summary>
        /// Protocol Driver
        /// </summary>
        private ObleNo.Network.Protocol client;

        /// <summary>
        /// Cnx Properties
        /// </summary>
        private Int32 _ipid;
        /// <summary>
        /// Set from the login reply through Convert.ToByte, so it stays within 0..255; the cnxId
        /// property stamps it into every outgoing packet.
        /// </summary>
        private Byte _cnxId;

        /// <summary>
        ///  Crestron connection state
        /// </summary>
        private Boolean _connected;

        /// <summary>
        /// Signal Polling
        /// </summary>
        private Object pollingLock;
        /// <summary>
        /// True only while PollSignalsThread is inside its loop. It is read and written under
        /// pollingLock, and StopPollingSignals spins until it turns false.
        /// </summary>
        private Boolean polling;
        /// <summary>
        /// Stop request for the poll loop. Because it auto-resets, the loop's successful WaitOne
        /// also clears it again.
        /// </summary>
        private System.Threading.AutoResetEvent eStopPollingSignals;
        
        #region Handlers
        /// <summary>
        /// Runs when the protocol reports the connection is up. Login is the first packet sent, and
        /// _connected stays false until OnResponse parses the reply.
        /// </summary>
        private void OnConnected(System.Net.EndPoint server)
        {
            // Send the login request.
            this.client.Request(new LoginRequest(_ipid));
        }

        /// <summary>
        /// This is the only place _connected is cleared; Close does not clear it itself.
        /// </summary>
        private void OnDisconnected()
        {
            _connected = false;

            if (OnLoggedOut != null)
            {
                OnLoggedOut();
            }
        }

        /// <summary>
        /// Returns how many bytes of the response were consumed. After a login request it makes a
        /// single parse attempt and returns. After any other request it loops, passing the
        /// unconsumed tail to OnMessage. Example: a 9-byte digital packet followed by a 10-byte
        /// analog packet. Pass one consumes 9 (total 9, remaining 10). Pass two copies the last 10
        /// bytes, consumes 10 (remaining 0) and returns 19.
        /// </summary>
        private Int32 OnResponse(ObleNo.Network.IPacket request, Byte[] response)
        {
            var total = 0;
            var remaining = response.Length;
            
            // Process responses
            if (response.Length == 0) return 0;
            
            do
            {
                if (request is LoginRequest)
                {
                    var login = new LoginResponse();
                
                    // Parse overwrites remaining with the login packet's size, so the value
                    // returned below is that size (total is still 0 here), not the count of bytes
                    // left over.
                    if (login.Parse( response, out remaining))
                    {
                        _cnxId = System.Convert.ToByte(login.cnxId);
                        _connected = true;
                
                        if (OnLoggedIn != null) this.OnLoggedIn(login.cnxId);
                            return total + remaining;
                    }
                    else
                    {
                        // A rejected login comes back as an error packet instead of a login reply.
                        // Its code goes to OnCnxError, and connected stays false.
                        var error = new CnxError();
                
                        if (error.Parse(response, out remaining))
                        {
                            if (OnCnxError != null) OnCnxError(error.errorCode);
                            return total + remaining;
                        }
                        else if(OnUnexpectedData !=null)
                        {
                            // The handler sees the whole buffer, and its return value is taken as
                            // the number of bytes it consumed.
                            return total + OnUnexpectedData(response);
                        }
                        else
                        {
                            return total;
                        }
                    }
                }
                else
                {
                    // Each pass gets what is left after the bytes already consumed.
                    var rest = new Byte[remaining];
                    Array.Copy(response, total, rest, 0, remaining);
                    var parsed = OnMessage(rest);

                    // A result of 0 means no parser matched and no handler claimed the bytes.
                    // Returning total reports only the whole packets handled so far.
                    if(parsed == 0) return total;
                    remaining -= parsed;
                    total +=parsed;
                }

            } while (remaining > 0);

            return total;            
        }

        /// <summary>
        /// Receiving a message
        /// </summary>
        /// <param name="data"></param>
        private Int32 OnMessage(Byte[] data)
        {
            // Process messages
            if (data.Length == 0) return 0;

            var size = 0;
            
            // One instance of each packet kind is tried in a fixed order, and the first Parse that
            // succeeds wins. A buffer holding only part of a packet matches none of them. Without
            // an OnUnexpectedData handler it then yields 0, which ends OnResponse's loop.
            var error = new CnxError();
            var digital = new DigitalSignal();
            var analog = new AnalogSignal();
            var serial = new SerialSignal();

            var serialAck = new SerialACKSignal();
            
            // On success, the out size is the packet's length, and it is returned as the number of
            // bytes consumed.
            if (error.Parse(data, out size))
            {
                if (OnCnxError != null) OnCnxError(error.errorCode);
                
                return size;
            }
            
            if (digital.Parse(data, out size))
            {
                if (OnDigitalSignal != null) OnDigitalSignal(digital.number, digital.value);
                
                return size;
            }
            
            if (analog.Parse(data, out size))
            {
                if (OnAnalogSignal != null) OnAnalogSignal(analog.number, analog.value);
                
                return size;
            }

            if (serial.Parse(data, out size))
            {
                if (OnSerialSignal != null) OnSerialSignal(serial.number, serial.value);
                
                return size;
            }

            // Serial acknowledgements are consumed without raising any event.
            if (serialAck.Parse(data, out size))
            {
                return size;
            }

            if (OnUnexpectedData != null)
            {
                return OnUnexpectedData(data);
            }

            

            return 0;           
        }
        #endregion

        /// <summary>
        /// Runs on a thread-pool thread queued by StartPollingSignals. It sends a signal-state
        /// request about every 500 ms until the stop event is seen.
        /// </summary>
        private void PollSignalsThread(object state)
        {
            lock (pollingLock)
            {
                this.polling = true;
            }

            try
            {
                // WaitOne(0) tests the event without blocking. When it finds the event set, it
                // also resets it, and the loop ends.
                while (!eStopPollingSignals.WaitOne(0))
                {
                    // This throws InvalidOperationException while not connected, and the filter
                    // below catches it, so polling ends once the connection drops.
                    RequestSignalState();

                    // A stop request can therefore wait up to about 500 ms plus the send time to
                    // be noticed, and StopPollingSignals spins for that long.
                    System.Threading.Thread.Sleep(500);
                }
            }
            catch (Exception e) when (e is System.IO.IOException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                // A dropped connection ends polling; anything else is not ours to hide.
            }
            finally
            {
                // Clearing the flag in finally releases StopPollingSignals even when the loop
                // leaves through an exception the filter does not catch.
                lock (pollingLock)
                {
                    this.polling = false;
                }
            }
        }

        private void StartPollingSignals()
        {
            // A loop that is already running is stopped before a new one is queued.
            if (polling) StopPollingSignals();

            // Stopping when no loop is running leaves the event set. Without this Reset, the new
            // loop would exit on its first check.
            eStopPollingSignals.Reset();

            // The polling flag turns true only when the pool thread starts, so pollSignals can
            // still read false just after being set to true.
            System.Threading.ThreadPool.QueueUserWorkItem(PollSignalsThread);
        }

        /// <summary>
        /// Blocks the caller, taking the lock repeatedly until the loop has exited. If no loop is
        /// running it returns at once and leaves the event set.
        /// </summary>
        private void StopPollingSignals()
        {
            eStopPollingSignals.Set();

            while (true)
            {
                lock (pollingLock)
                {
                    if (false == polling) break;
                }
            }
        }
        
        #region Constructors
        /// <summary>
        /// Wires the four protocol callbacks. The other constructors chain here and then store the
        /// endpoint and IPID.
        /// </summary>
        public ActiveCNX()
        {
            this.eStopPollingSignals = new System.Threading.AutoResetEvent(false);
            this.pollingLock = new object();

            this.client = new ObleNo.Network.Protocol();
            this.client.OnConnected +=    new ObleNo.Network.Protocol.ConnectionEstablishedHandler(OnConnected);
            this.client.OnDisconnected += new ObleNo.Network.Protocol.ConnectionClosedHandler(OnDisconnected);
            this.client.OnMessage +=      new ObleNo.Network.Protocol.MessageHandler(OnMessage);
            this.client.OnResponse +=     new ObleNo.Network.Protocol.ResponseHandler(OnResponse);

        }
    
        public ActiveCNX(System.Net.IPEndPoint controlSystem, Int32 ipId)
            :this()
        {
            _ipid = ipId;
            _controlSystem = controlSystem;
        }
    
        public ActiveCNX(System.Net.IPAddress controlSystem, Int32 port, Int32 ipId)
            : this()
        {
            _ipid = ipId;
            _controlSystem = new System.Net.IPEndPoint(controlSystem,port);
        }
        
        /// <summary>
        /// Resolves the host name once, during construction, and takes the first address in the
        /// returned list whatever its address family; lookup errors surface from the constructor.
        /// </summary>
        public ActiveCNX(String controlSystem, Int32 port, Int32 ipId)
            :this()
        {
            _ipid = ipId;
            var machine =  System.Net.Dns.GetHostEntry(controlSystem);
            _controlSystem = new System.Net.IPEndPoint(machine.AddressList[0],port);
        }
        #endregion
        
        #region Properties
        
        /// <summary>
        /// Get the Crestron connection state
        /// </summary>
        public Boolean connected
        {
            get { return _connected; }
        }

        /// <summary>
        /// Get/set the Crestron control ip id
        /// </summary>
        public Int32 ipId
        {
            get { return _ipid; }
            set
            {
                // The IPID was already sent in the login packet, so it can only change while
                // disconnected.
                if (_connected) throw new System.InvalidOperationException("Can't change the IPID while connected");
                _ipid = value;
            }
        }

        /// <summary>
        /// Get/set the Crestron ip address and port pair
        /// </summary>
        public System.Net.IPEndPoint controlSystem
        {
            get { return _controlSystem; }
            set
            {
                if (_connected) throw new System.InvalidOperationException("Can't change the IPID while connected");
                _controlSystem = value;
            }
        }

        /// <summary>
        /// Get the cnx ID for this connection.
        /// </summary>
        public Int32 cnxId
        {
            get { return Convert.ToInt32(_cnxId); }
        }
        #endregion
        
        #region CNX
        /// <summary>
        /// Reopens with the stored endpoint and IPID, so a constructor or the properties must have
        /// set them first.
        /// </summary>
        public void Open()
        {
            Open(_controlSystem, _ipid);
        }

        /// <summary>
        /// Only starts the connection. Login follows through OnConnected and OnResponse, and until
        /// that reply is parsed, connected stays false and the send methods throw.
        /// </summary>
        public void Open(System.Net.IPEndPoint host, Int32 ipid)
        {
            _controlSystem = host;
            _ipid = ipid;
            
            client.Open(_controlSystem);
        }

        /// <summary>
        /// Polling is stopped first so the loop is no longer sending requests during shutdown.
        /// Logout is sent only if logged in, and OnLoggedOut is raised here whether or not a login
        /// had happened.
        /// </summary>
        public void Close()
        {
            StopPollingSignals();
            
            if (_connected) client.Respond(new LogoutMessage(cnxId));
            client.Close();

            if (OnLoggedOut != null)
            {
                this.OnLoggedOut();
            }
        }

        /// <summary>
        /// Replies arrive through OnResponse, which raises a signal event for each packet the reply
        /// contains.
        /// </summary>
        public void RequestSignalState()
        {
            if (false == this._connected)
                throw new System.InvalidOperationException("RequestSignalState() should be called while the connection is active");

            client.Request(new SignalStateRequest(cnxId));
        }
        #endregion        

        #region Send signals
        /// <summary>
        /// Send a digital signal
        /// </summary>
        /// <param name="number"></param>
        /// <param name="value"></param>
        public void Signal(Int32 number, Boolean value)
        {
            if (!_connected) throw new System.InvalidOperationException("Signal() should be called while the connection is active");

            client.Respond(new DigitalSignal(cnxId, number, value));
        }
        
        /// <summary>
        /// Send an analog signal
        /// </summary>
        /// <param name="number"></param>
        /// <param name="value"></param>
        public void Signal(Int32 number, Int32 value)
        {
            if (!_connected) throw new System.InvalidOperationException("Signal() should be called while the connection is active");

            // In the default unchecked context, the UInt16 cast keeps only the low 16 bits, so -1
            // is sent as 65535 and 70000 as 4464.
            client.Respond(new AnalogSignal(cnxId, number, (Int32)((UInt16)value)));
        }
        
        /// <summary>
        /// Send a string
        /// </summary>
        /// <param name="number"></param>
        /// <param name="value"></param>
        public void Signal(Int32 number, String value)
        {
            if (!_connected) throw new System.InvalidOperationException("Signal() should be called while the connection is active");

            // Each chunk goes out as its own packet with the same number. Example: 250 characters
            // are sent as chunks of 123, 123 and 4, and an empty string as one empty packet.
            var value_copy = value;
            var chunks = new List<String>();
            var value_size = value_copy.Length;
            
            // 123 is the largest length SerialSignal.value accepts.
            while (value_size > 123)
            {
                chunks.Add(value_copy.Substring(0,123));
                value_copy = value_copy.Substring(123);
                value_size = value_copy.Length;
            }
            
            chunks.Add(value_copy);
            
            foreach (var chunk in chunks)
            {
                client.Respond(new SerialSignal(cnxId, number, chunk));
            }
        }
        #endregion

        #region Pulse
        
        /// <summary>
        /// Send two signals, one high and then low after the specified time.
        /// 
        /// @param number digital signal number to pulse
        /// @param millis high time for the signal
        /// </summary>
        public void Pulse(Int32 number, Boolean highThenLow, Int32 millis)
        {
            // Blocks the calling thread for millis. Each Signal call checks the connection, so a
            // drop during the sleep makes the second call throw, and the first state stays on the
            // wire.
            Signal(number, highThenLow);
            System.Threading.Thread.Sleep(millis);
            Signal(number, !highThenLow);
        }

        public void Pulse(Int32 number, Boolean HighThenLow)
        {
            Pulse(number, HighThenLow, defaultPulseTime);
        }
        
        public void Pulse(Int32 number, Int32 millis)
        {
            Pulse(number, true, millis);
        }

        public void Pulse(Int32 number)
        {
            Pulse(number, true, defaultPulseTime);
        }

        public void PulseR(Int32 number, Int32 millis)
        {
            Pulse(number, false, millis);
        }

        public void PulseR(Int32 number)
        {
            Pulse(number, false, defaultPulseTime);
        }
        
        public void Pulse(Int32[] numbers)
        {
            Pulse(numbers, true, defaultPulseTime);
        }

        public void PulseR(Int32[] numbers)
        {
            Pulse(numbers, false, defaultPulseTime);
        }

        public void Pulse(Int32[] numbers, Boolean highThenLow)
        {
            Pulse(numbers, highThenLow, defaultPulseTime);
        }
        
        public void Pulse(Int32[] numbers, Int32 millis)
        {
            Pulse(numbers, true, millis);
        }

        public void PulseR(Int32[] numbers, Int32 millis)
        {
            Pulse(numbers, false, millis);
        }
        
        /// <summary>
        /// Pulses the numbers one after another. With n numbers the total sleep is (2n-1)*millis:
        /// three numbers at 100 ms take 500 ms, and an empty array sends nothing.
        /// </summary>
        public void Pulse(Int32[] numbers, Boolean highThenLow, Int32 millis)
        {
            Boolean first = true;

            foreach (var number in numbers)
            {
                // This puts a gap as long as the pulse itself between one signal's release and the
                // next signal's press.
                if (false == first)
                {
                    System.Threading.Thread.Sleep(millis);
                }
                else first = false;
                
                Signal(number, highThenLow);
                System.Threading.Thread.Sleep(millis);
                Signal(number, !highThenLow);
            }
        }

        #endregion

        #region Polling
        /// <summary>
        /// The getter reports whether a poll loop is running. Setting it to false blocks until the
        /// loop has exited.
        /// </summary>
        public bool pollSignals
        {
            get { return polling; }
            set
            {
                if (value)
                {
                    StartPollingSignals();
                }
                else
                {
                    StopPollingSignals();
                }
            }
        }

        #endregion
    }
}
