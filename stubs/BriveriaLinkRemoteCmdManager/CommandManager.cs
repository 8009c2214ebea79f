using System;
using System.Threading;

namespace BRIVERIA.Zaw
{
    /// <summary>
    /// Stands in for the remote command manager, which takes its commands from a server: here they
    /// come from standard input, one a line. "stop N" calls the stop callback with N.
    /// </summary>
    public class CommandManager
    {
        private readonly Action<int> _stopMethod;

        public CommandManager(Action<int> stopMethod)
        {
            _stopMethod = stopMethod;
        }

        public void Start(string appGuid)
        {
            Console.WriteLine("CommandManager started: " + appGuid);
            new Thread(ReadCommands) { IsBackground = true }.Start();
        }

        public void Stop(string reason)
        {
            Console.WriteLine("CommandManager stopped");
        }

        private void ReadCommands()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ');
                int code;
                if (words.Length == 2 && words[0] == "stop" && int.TryParse(words[1], out code))
                {
                    _stopMethod(code);
                }
                else
                {
                    Console.WriteLine("unknown command: " + line);
                }
            }
        }
    }
}
