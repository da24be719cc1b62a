/*
 * Writes tagged info and error lines to the console, each stamped with the local time and its
 * level letter.
 */
using System;

namespace DeviceHub.Common.Diagnostics
{
    public static class Logger
    {
        public static void I(string tag, string message)
        {
            Write("I", tag, message);
        }

        public static void I(string tag, string format, params object[] args)
        {
            // Only this overload formats, so a message containing braces that is passed to I(tag,
            // message) is written unchanged.
            Write("I", tag, string.Format(format, args));
        }

        public static void E(string tag, string message)
        {
            Write("E", tag, message);
        }

        private static void Write(string level, string tag, string message)
        {
            Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}/{2}: {3}", DateTime.Now, level, tag, message.Trim());
        }
    }
}
