// Stand-in for the product's core logging (Velletra.Base.Core DebugOutput): writes to the console by severity.
using System;

namespace Velletra.Base.Core
{
    public static class DebugOutput
    {
        public static void Log(string m) => Console.Out.WriteLine("[log] " + m);
        public static void Info(string m) => Console.Out.WriteLine("[info] " + m);
        public static void Warning(string m) => Console.Error.WriteLine("[warning] " + m);
        public static void Error(string m) => Console.Error.WriteLine("[error] " + m);
    }
}
