/*
 * Displays live status counters: it listens on an inbound named pipe, reads Hashtables of counters
 * from the connected client and redraws them as colored name/value lines. Clients are served one
 * at a time, and the pipe is disconnected after each session so the next client can connect. All
 * deserialization passes through StatusBinder, which limits the types the stream may name.
 */
using System;
using System.Collections;
using System.IO;
using System.Runtime.Serialization;

namespace mAggregatorStatus
{
    using System.Runtime.Serialization.Formatters.Binary;
    using System.IO.Pipes;

    internal class Program
    {
        private static void Main(string[] args)
        {
            BinaryFormatter formatter = new BinaryFormatter();
            // Every type named in the incoming stream is resolved through StatusBinder, so a type
            // outside its list fails with a SerializationException.
            formatter.Binder = new StatusBinder();
            NamedPipeServerStream server = new NamedPipeServerStream("mAggregatorService", PipeDirection.In);

            try
            {
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.BackgroundColor = ConsoleColor.Black;
                Console.Clear();
                Console.WriteLine("mAggregatorService's Status");
                Console.ForegroundColor = ConsoleColor.White;

                while (true)
                {
                    server.WaitForConnection();
                    Console.Clear();
                    try
                    {
                        // Console.Clear has just moved the cursor to the top-left, so each update
                        // returns to this point and overwrites the previous one in place.
                        int left = Console.CursorLeft;
                        int top = Console.CursorTop;

                        Hashtable state;
                        // A null Hashtable ends the session normally. A disallowed type or
                        // malformed data throws and ends it through the empty catch below.
                        while ((state = (Hashtable)formatter.Deserialize(server)) != null)
                        {
                            Console.CursorTop = top;
                            Console.CursorLeft = left;
                            Console.WriteLine(DateTime.Now.ToString());
                            
                            // Hashtable enumeration order is not fixed, so the order of lines can
                            // change between updates.
                            foreach (DictionaryEntry entry in state)
                            {
                                ConsoleColor color = ConsoleColor.White;
                                // Keys must be strings. A non-string key throws
                                // InvalidCastException, which only the outer catch handles, and
                                // that ends the program.
                                switch ((string)entry.Key)
                                {
                                    case "SavedArticles":
                                        color = ConsoleColor.Green;
                                        break;
                                    case "DownloadedDocuments":
                                        color = ConsoleColor.Yellow;
                                        break;
                                    case "ParsedArticles":
                                        color = ConsoleColor.Yellow;
                                        break;
                                    case "DownloadErrors":
                                        color = ConsoleColor.Red;
                                        break;
                                    default:
                                        if (((string)entry.Key).StartsWith("Thread"))
                                        {
                                            color = ConsoleColor.Gray;
                                        }
                                        break;
                                }
                                // The name is padded to 20 columns and the value to 5. For
                                // example, "SavedArticles" (13 chars) gets 7 trailing spaces, and
                                // 42 prints as "   42". Longer text is not truncated.
                                Console.Write(((string)entry.Key).PadRight(20) + ": ");
                                Console.ForegroundColor = color;
                                Console.WriteLine(entry.Value.ToString().PadLeft(5));
                                Console.ForegroundColor = ConsoleColor.White;
                            }
                        }
                    }
                    catch (SerializationException)
                    {
                    }
                    catch (IOException e)
                    {
                        Console.WriteLine("IOException: " + e.Message);
                    }
                    // Returns the pipe to a waiting state. Without this, WaitForConnection on a
                    // still-connected pipe would throw and end the program.
                    server.Disconnect();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception: " + e.Message);
                Console.WriteLine(e.StackTrace);
            }
            finally
            {
                // Releases the pipe once the outer loop has ended through an exception.
                server.Close();
            }
        }

        private sealed class StatusBinder : SerializationBinder
        {
            private static readonly Type[] allowedTypes =
            {
                typeof(Hashtable), typeof(string), typeof(bool), typeof(byte), typeof(short), typeof(int),
                typeof(long), typeof(float), typeof(double), typeof(decimal), typeof(DateTime), typeof(TimeSpan)
            };

            public override Type BindToType(string assemblyName, string typeName)
            {
                foreach (Type type in allowedTypes)
                {
                    // Only the full type name is compared, and the assembly name is ignored.
                    if (type.FullName == typeName)
                    {
                        return type;
                    }
                }
                // Arrays and generic types built from allowed types also land here, because their
                // full names differ.
                throw new SerializationException("Type not allowed: " + typeName);
            }
        }
    }
}
