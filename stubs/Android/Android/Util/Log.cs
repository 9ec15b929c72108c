// Stand-in for Android.Util.Log (Android API): the device log, here standard error.
using System;

namespace Android.Util
{
    public static class Log
    {
        public static int Error(string tag, string msg) => Write("E", tag, msg);

        public static int Info(string tag, string msg) => Write("I", tag, msg);

        static int Write(string level, string tag, string msg)
        {
            var line = $"{level}/{tag}: {msg}";
            Console.Error.WriteLine(line);
            return line.Length;
        }
    }
}
