// Stand-in for MelonLoader's MelonLogger (not the real loader): writes "[Melon name] text" lines to the console;
// warnings and errors are marked.
using System;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace MelonLoader
{
    public static partial class MelonLogger
    {
        public partial class Instance
        {
            public Instance(string name) { Name = name; }

            public string Name { get; }

            public void Msg(string text) => Write(Name, null, text);
            public void Warning(string text) => Write(Name, "WARNING", text);
            public void Error(string text) => Write(Name, "ERROR", text);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Msg(string text) => Write(NameOf(Assembly.GetCallingAssembly()), null, text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Warning(string text) => Write(NameOf(Assembly.GetCallingAssembly()), "WARNING", text);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string text) => Write(NameOf(Assembly.GetCallingAssembly()), "ERROR", text);

        internal static string NameOf(Assembly assembly) => assembly?.GetCustomAttribute<MelonInfoAttribute>()?.Name;

        private static readonly object s_lock = new object();

        private static void Write(string name, string level, string text)
        {
            string line = (name != null ? "[" + name + "] " : "") + (level != null ? "[" + level + "] " : "") + text;
            // Only the console gets this line, with no timestamp, whereas MelonLoader's own logger
            // also stamps the time and writes each line to its log file.
            lock (s_lock) Console.WriteLine(line);
        }
    }
}
