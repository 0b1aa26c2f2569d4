using System;
using System.IO;
using Example;

namespace BeetleballReplayMod.Tests
{
    // Starts the mod through the example host, as `dotnet run --project example` does, in a fresh
    // user-data folder, and keeps what it prints.
    internal sealed class HostSession : IDisposable
    {
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new();

        public HostSession(string userData = null)
        {
            UserData = userData ?? Path.Combine(Path.GetTempPath(), "bbr-host-" + Guid.NewGuid().ToString("N"));
            ReplayFolder = Path.Combine(UserData, "BeetleballReplays");
            Console.SetOut(_output);
            Host = new GameHost(UserData);
            Host.Start();
        }

        public GameHost Host { get; }
        public string UserData { get; }
        public string ReplayFolder { get; }
        public string Output => _output.ToString();
        private int Saves => Output.Split("Replay saved: ").Length - 1;

        // Runs command lines as the example reads them from standard input.
        public void Run(params string[] lines)
        {
            foreach (string line in lines) Host.Execute(line);
        }

        // Runs frames until the condition holds: the mod's saves, reads and scans run in the
        // background and can take seconds on a busy machine.
        public void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 30000 && !condition(); i++) Host.Frame();
        }

        public string Screen()
        {
            _output.Flush();
            return Host.Screen();
        }

        // Records a match of the given length and waits until its file is saved.
        public string RecordMatch(float seconds = 20f)
        {
            int saved = Saves;
            Run("match Map_Test " + seconds.ToString(System.Globalization.CultureInfo.InvariantCulture), "frames " + (int)((seconds + 4f) * 60f));
            WaitFor(() => Saves > saved);
            string output = Output;
            int start = output.LastIndexOf("Replay saved: ", StringComparison.Ordinal) + "Replay saved: ".Length;
            return output.Substring(start, output.IndexOf('\n', start) - start).Trim();
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            try { Directory.Delete(UserData, true); } catch (IOException) { }
        }
    }
}
