using System;
using System.Collections.Concurrent;
using System.Threading;
using Godot;

namespace ZaltaNia
{
    /// <summary>Reads commands from stdin on a background thread and hands them to the game
    /// loop, where they are safe to act on. A game client ignores stdin; daemons and
    /// terminals get a way in.</summary>
    public sealed class ServerConsole
    {
        private Thread _thread;
        private volatile bool _stop;
        private readonly ConcurrentQueue<string> _queue = new();
        private readonly Func<string, string> _run;

        public ServerConsole(Func<string, string> run) { _run = run; }

        public void Start()
        {
            _thread = new Thread(ReadLoop) { IsBackground = true, Name = "console-stdin" };
            _thread.Start();
        }

        private void ReadLoop()
        {
            try
            {
                while (!_stop)
                {
                    var l = Console.ReadLine();
                    if (l == null) { Thread.Sleep(500); continue; }
                    _queue.Enqueue(l);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Called from the game loop; executes commands on the main thread.</summary>
        public void Poll()
        {
            while (_queue.TryDequeue(out var l))
            {
                string r;
                try { r = _run(l); }
                catch (Exception ex) { r = "Error: " + ex.Message; }
                if (!string.IsNullOrEmpty(r)) GD.Print(r);
            }
        }

        public void Stop() { _stop = true; }
    }
}
