using System;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace mDownloaderStatus
{
    class Program
    {
        /// <summary>
        /// Minimal client to run and connect to the debug named pipe
        /// </summary>
        /// <param name="args"></param>
        static void Main(string[] args)
        {
            BinaryFormatter bf = new BinaryFormatter();
            bf.Binder = new StatusBinder();

            // create pipe
            NamedPipeServerStream pipe = new NamedPipeServerStream("mDownloaderService", PipeDirection.In);
            try
            {
                while (true)
                {
                    Console.WriteLine("Awaiting connection...");
                    Console.Clear();
                    pipe.WaitForConnection();

                    Console.WriteLine("Client connected...");
                    try
                    {
                        int left = Console.CursorLeft;
                        int top = Console.CursorTop;

                        mDownloaderService.debugStatus status;
                        while ((status = (mDownloaderService.debugStatus)bf.Deserialize(pipe)) != null)
                        {
                            Console.CursorTop = top;
                            Console.CursorLeft = left;
                            Console.WriteLine(DateTime.Now.ToString());
                            Console.WriteLine(status.ToString());
                        }
                    }
                    // catch exceptions since we don't know when the client will disconnect
                    catch (System.Runtime.Serialization.SerializationException de) { 
                        Console.WriteLine("SerializationException: " + de.Message);
                    }
                    catch (System.IO.IOException ioe)
                    {
                        Console.WriteLine("IOException: " + ioe.Message);
                    }

                    // if we are here, the other pipe was disconneted
                    Console.WriteLine("Disconnecting...");
                    pipe.Disconnect();
                }
            }
            // print the exception for debugging
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                pipe.Close();
            }
        }

        private sealed class StatusBinder : SerializationBinder
        {
            /// <summary>
            /// Only the status and the types of its fields may be materialized from the pipe.
            /// </summary>
            private static readonly Type[] allowedTypes =
            {
                typeof(mDownloaderService.debugStatus), typeof(bool[]), typeof(int), typeof(TimeSpan)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in allowedTypes)
                {
                    if (type.FullName == typeName)
                    {
                        return type;
                    }
                }
                // Throwing aborts the current Deserialize call; the SerializationException handler
                // ends that client's session and the server waits for the next one.
                throw new SerializationException("Type not allowed: " + typeName);
            }
        }
    }
}
