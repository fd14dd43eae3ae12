/*
 * Sends the library's internal log messages, each prefixed with a library tag, to any LogReceived
 * subscriber; with no subscriber they are dropped.
 */
using System;

namespace VoiceToTextLib.Diagnostics
{
    public static class Debug {

        internal static void WriteLine(object value)
        {
            WriteLine(value.ToString());
        }
        internal static void WriteLine(string message)
        {
            LogReceived?.Invoke("[VoiceToTextLib] : " + message);
        }

        public static event Action<string> LogReceived;
    }
}
