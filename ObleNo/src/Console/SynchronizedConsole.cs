/*
 * Serializes all console output from several threads through one shared lock object, so that a
 * colour change, the write and the colour restore happen as one unit and no other thread's text
 * lands in between in the wrong colours. Every static write method takes the same lock, saves the
 * current colours, applies the requested ones, writes, then puts the saved colours back.
 * Multi-coloured output is an array of message blocks, each carrying its own text and colours. The
 * guarantee covers only output routed through this class; code calling System.Console directly
 * does not take the lock.
 */
namespace ObleNo.Console
{
    using System;

    public class SynchronizedConsole
    {
        public static void Write(string message)
        {
            lock (UniqueLock.Lock)
                System.Console.Write(message);
        }

        /// <summary>
        /// Writes the blocks one after another on the same line, switching both colours per block.
        /// The original colours are read once before the loop and restored once after it, so the
        /// last block's colours never leak into later output. An empty array writes nothing and
        /// leaves the colours as they were.
        /// </summary>
        public static void Write(MessageBlock[] blocks)
        {
            lock (UniqueLock.Lock)
            {
                ConsoleColor tmpFoC = System.Console.ForegroundColor;
                ConsoleColor tmpBaC = System.Console.BackgroundColor;

                foreach (MessageBlock block in blocks)
                {
                    System.Console.ForegroundColor = block.foreground;
                    System.Console.BackgroundColor = block.background;
                    System.Console.Write(block.message);
                }
                System.Console.ForegroundColor = tmpFoC;
                System.Console.BackgroundColor = tmpBaC;
            }
        }

        /// <summary>
        /// Only the foreground is swapped and the background stays as it was; saving and restoring
        /// inside the lock keeps another thread from changing the colour between the read and the
        /// restore.
        /// </summary>
        public static void Write(string message, ConsoleColor foreground)
        {
            ConsoleColor tmpC;
            lock (UniqueLock.Lock)
            {
                tmpC = System.Console.ForegroundColor;
                System.Console.ForegroundColor = foreground;
                System.Console.Write(message);
                System.Console.ForegroundColor = tmpC;
            }
        }

        public static void Write(string message, ConsoleColor foreground, ConsoleColor background)
        {
            ConsoleColor tmpFoC;
            ConsoleColor tmpBaC;
            lock (UniqueLock.Lock)
            {
                tmpFoC = System.Console.ForegroundColor;
                tmpBaC = System.Console.BackgroundColor;
                System.Console.ForegroundColor = foreground;
                System.Console.BackgroundColor = background;
                System.Console.Write(message);
                System.Console.ForegroundColor = tmpFoC;
                System.Console.BackgroundColor = tmpBaC;
            }
        }

        public static void WriteLine(string message)
        {
            lock (UniqueLock.Lock)
                System.Console.WriteLine(message);
        }

        /// <summary>
        /// Unlike the Write overload, each block ends with a newline, so three blocks give three
        /// lines.
        /// </summary>
        public static void WriteLine(MessageBlock[] blocks)
        {
            lock (UniqueLock.Lock)
            {
                ConsoleColor tmpFoC = System.Console.ForegroundColor;
                ConsoleColor tmpBaC = System.Console.BackgroundColor;

                foreach (MessageBlock block in blocks)
                {
                    System.Console.ForegroundColor = block.foreground;
                    System.Console.BackgroundColor = block.background;
                    System.Console.WriteLine(block.message);
                }
                System.Console.ForegroundColor = tmpFoC;
                System.Console.BackgroundColor = tmpBaC;
            }
        }

        public static void WriteLine(string message, ConsoleColor foreground)
        {
            ConsoleColor tmpC;
            lock (UniqueLock.Lock)
            {
                tmpC = System.Console.ForegroundColor;
                System.Console.ForegroundColor = foreground;
                System.Console.WriteLine(message);
                System.Console.ForegroundColor = tmpC;
            }
        }

        public static void WriteLine(string message, ConsoleColor foreground, ConsoleColor background)
        {
            ConsoleColor tmpFoC;
            ConsoleColor tmpBaC;
            lock (UniqueLock.Lock)
            {
                tmpFoC = System.Console.ForegroundColor;
                tmpBaC = System.Console.BackgroundColor;
                System.Console.ForegroundColor = foreground;
                System.Console.BackgroundColor = background;
                System.Console.WriteLine(message);
                System.Console.ForegroundColor = tmpFoC;
                System.Console.BackgroundColor = tmpBaC;
            }
        }

        /// <summary>
        /// The class is used only through its static members, so no instance can be created.
        /// </summary>
        private SynchronizedConsole()
        {
        }

        /// <summary>
        /// One segment of coloured text; the parameterless constructor gives empty text, white on
        /// black.
        /// </summary>
        public sealed class MessageBlock
        {
            public string message;
            public ConsoleColor foreground;
            public ConsoleColor background;

            public MessageBlock()
            {
                message = string.Empty;
                foreground = ConsoleColor.White;
                background = ConsoleColor.Black;
            }

            public MessageBlock(string message, ConsoleColor fore, ConsoleColor back)
            {
                this.message = message;
                foreground = fore;
                background = back;
            }
        }

        /// <summary>
        /// Holds the lock object in a static readonly singleton created once when the type is
        /// initialised, so every caller locks on the same instance; being private, no outside code
        /// can take this lock and stall console output.
        /// </summary>
        private sealed class UniqueLock
        {
            private object TheOnlyLockInstance;

            public static object Lock
            {
                get
                {
                    return Singleton.TheOnlyLockInstance;
                }
            }

            UniqueLock()
            {
                TheOnlyLockInstance = new object();
            }

            static readonly UniqueLock Singleton = new UniqueLock();
        }
    }
}
