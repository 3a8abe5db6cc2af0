/*
 * Runs a console status viewer that listens on an inbound named pipe, deserializes a stream of
 * statistics tables sent by a client, and redraws them in place with colours. Deserialization goes
 * through a binder that resolves only a fixed list of types. After each client disconnects or its
 * stream fails, the same pipe instance is disconnected and reused for the next client.
 */
using System;
using System.Collections;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using System.IO.Pipes;

namespace mFileMonitorStatus
{
    class Program
    {
        static void Main(string[] args)
        {
            BinaryFormatter binFormatter = new BinaryFormatter();
            // The binder is attached before any Deserialize call, so every type named in the
            // stream is resolved through StatsBinder.
            binFormatter.Binder = new StatsBinder();
            NamedPipeServerStream pipe = new NamedPipeServerStream("mFileMonitorService", PipeDirection.In);
            try
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.BackgroundColor = ConsoleColor.Black;
                Console.Clear();
                Console.WriteLine("mFileMonitorService's Status");

                Console.ForegroundColor = ConsoleColor.White;
                while (true)
                {
                    // Blocks until a client connects, so clients are served one at a time.
                    pipe.WaitForConnection();
                    Console.Clear();
                    try
                    {
                        // The cursor position is captured right after Clear, so each new table
                        // overwrites the previous one at the same spot instead of scrolling.
                        int curLeft = Console.CursorLeft;
                        int curTop = Console.CursorTop;

                        Hashtable newStats;
                        // Each Deserialize call blocks until a whole object arrives. The loop ends
                        // on a null object or an exception: a closed stream or a rejected type
                        // raises SerializationException, which is ignored.
                        while ((newStats = (Hashtable)binFormatter.Deserialize(pipe)) != null)
                        {
                           
                            Console.CursorTop = curTop;
                            Console.CursorLeft = curLeft;
                                Console.WriteLine(DateTime.Now.ToString());
                                foreach (DictionaryEntry info in newStats)
                                {
                                    ConsoleColor curColor = ConsoleColor.White;
                                    // Keys must be strings. Any other key type throws
                                    // InvalidCastException, which escapes to the outer handler and
                                    // ends Main.
                                    switch ((string)info.Key)
                                    {
                                        case "CreatedFiles":
                                        case "RenamedFiles":
                                            curColor = ConsoleColor.Green;
                                            break;
                                        case "DeletedFiles":
                                        case "Errors":
                                        case "FatalErrors":
                                            curColor = ConsoleColor.Yellow;
                                            break;
                                        default:
                                            // Unlisted keys beginning with "Thread" are grey, and
                                            // all others stay white.
                                            if (((string)info.Key).StartsWith("Thread"))
                                            {
                                                curColor = ConsoleColor.Gray;
                                            }
                                            break;
                                    }
                                    // For example, key "Errors" with value 3 prints "Errors"
                                    // padded to 20 characters, then ": ", then "    3" in yellow.
                                    Console.Write(((string)info.Key).PadRight(20) + ": ");
                                    Console.ForegroundColor = curColor;
                                    Console.WriteLine(info.Value.ToString().PadLeft(5));
                                    Console.ForegroundColor = ConsoleColor.White;
                                }     
                           
                        }
                    }
                    catch (SerializationException)
                    {
                    }
                    catch (IOException ex)
                    {
                        // The message is printed, and control still reaches Disconnect, so the
                        // loop keeps serving.
                        Console.WriteLine("IOException: " + ex.Message);
                    }
                    // Disconnect frees the server instance so WaitForConnection can accept the
                    // next client.
                    pipe.Disconnect();
                }
            }
            catch (Exception ex)
            {
                // Any other exception leaves the loop and ends the program after printing.
                Console.WriteLine("Exception: " + ex.Message);
                Console.WriteLine(ex.StackTrace);
            }
            finally
            {
                pipe.Close();
            }
        }

        // Only lets the statistics table and simple values through the pipe.
        private sealed class StatsBinder : SerializationBinder
        {
            private static readonly Type[] allowedTypes = new Type[]
            {
                typeof(Hashtable),
                typeof(string),
                typeof(int),
                typeof(long),
                typeof(uint),
                typeof(ulong),
                typeof(short),
                typeof(ushort),
                typeof(byte),
                typeof(double),
                typeof(float),
                typeof(decimal),
                typeof(bool),
                typeof(DateTime),
                typeof(TimeSpan),
                typeof(object[])
            };

            /// <summary>
            /// Only an exact match on both the full type name and the assembly's full name
            /// resolves. For example, "System.Int32" from int's own assembly returns typeof(int).
            /// Anything else throws, which aborts the current Deserialize call and ends that
            /// client's session.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type allowed in allowedTypes)
                {
                    if (allowed.FullName == typeName && allowed.Assembly.FullName == assemblyName)
                    {
                        return allowed;
                    }
                }
                throw new SerializationException("Type not allowed: " + typeName);
            }
        }
    }
}
